/*
 * Keeps the lobby session in step with the matchmaking server and sends room, party and match
 * commands. Background reads come from RefreshAsync, a full read with no cursor, and WatchAsync,
 * an incremental read from the snapshot cursor. Both run SyncCoreAsync, which parses the reply
 * into a new Snapshot and reconciles party, room, match, map and zone state, or rebuilds that
 * state from the data carried by specific server exceptions. Writes go through CommandCoreAsync:
 * BeginWrite pauses background sync, the request is sent with gateway-timeout retries, the result
 * is confirmed from the reply or from repeated refreshes, and sync is restarted. All paths share
 * syncEpoch, and async results whose captured epoch no longer matches are dropped.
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
    /// Applies one sync reply. A null previous means a full read; otherwise the read is silent and
    /// incremental. Stale replies, detected by zone change, epoch change or cancellation, are
    /// discarded before anything is applied. Each typed server exception has its own recovery path
    /// that rebuilds the snapshot from the error data.
    /// </summary>
    private async Task SyncCoreAsync(FixedLobbySnapshot previous,
                                     CancellationTokenSource request) {
        // cts captures the refresh token as it is at the start of this run. Later code may cancel
        // it to stop this sync chain even if refreshCancellation is reassigned meanwhile.
        if (refreshCancellation == null) {
            refreshCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                lifetime.Token);
        }
        var cts = refreshCancellation;
        bool silent = previous != null;
        // The flag stays set for the whole read. Only a successful non-silent read clears it
        // again, near the end of the try block.
        QuickOffersLoaded = true;
        try {
            // Captured before the await. If a room change, leave or zone change increments
            // syncEpoch meanwhile, this reply is dropped.
            int epoch = syncEpoch;
            // The since cursor is sent only for silent reads whose previous snapshot has a cursor.
            // Full reads send an empty body.
            var body = silent && previous.Cursor != null
                ? new Dictionary<string, object> { ["since"] = previous.Cursor }
                : new Dictionary<string, object>();
            // Priority order: a pending entry read wins. Otherwise, only while the game controls
            // the match: a started match gives "start-", then an FTL match gives "ftl-", then a
            // pending read gives "read-". In every other case no match is sent.
            var matchToRead = !string.IsNullOrEmpty(readEntryMatch)
                ? "read-" + readEntryMatch
                : gameControlsMatch ? started ? "start-" + startMatch
                      : ftl ? "ftl-" + ftlMatch : reading ? "read-" + reading
                      : null : null;
            if (matchToRead != null) body["match"] = matchToRead;
            if (preferredZone != null) body["preferredZone"] = preferredZone;
            var task = client.ExecuteWithZoneFallbackAsync("sync", body, includeSameRegion: true);
            MatcherReply reply;
            try {
                reply = await task;
            } finally {
                if (request?.IsCancellationRequested == true &&
                    !task.IsCompleted) {
                    _ = task.ContinueWith(
                        static completed => _ = completed.Exception,
                        TaskScheduler.Default);
                }
            }
            // Nothing from the reply is applied during a zone change, after an epoch bump or after
            // the caller's request was cancelled.
            if (ChangingZone || epoch != syncEpoch || request.IsCancellationRequested) return;
            authenticated = true;
            // On a full read, or when the reply lands in a different zone, every cache tied to the
            // old zone is reset. That covers feeds, room profiles, the failure count, the
            // preferred zone and the other-zones list and its task.
            if (previous == null || previous.Remote.Zone != reply.Zone) {
                zone = reply.Zone;
                InvalidateZoneFeeds();
                roomProfiles.Clear();
                sameZoneFailures = 0;
                preferredZone = null;
                OtherZones = new FixedLobbyZone[0];
                OtherZonesLoaded = false;
                otherZonesTask = null;
                otherZonesCts?.Cancel();
            }
            // The parse is given the previous snapshot and the current monotonic clock time along
            // with the reply.
            var parsed = FixedLobbyProtocol.ParseSnapshot(reply,
                WorkshopMaps.Fallback, previous, clock.Elapsed.TotalSeconds,
                GameVersions.Fallback);
            previousServerTime = previous?.Remote.ServerTimeUtc;
            StopGameWatch();
            string previousLocation = previous?.Remote.RoomId;
            // The room id is carried over from the previous snapshot, or left empty on the first
            // read. The room-presence checks below read this carried-over value.
            parsed.Remote.RoomId = previous?.Remote.RoomId ?? "";
            // Cached room settings are reused only when the room's version equals the cached
            // profile version. Any version change leaves the freshly parsed settings in place.
            foreach (var current in parsed.Remote.Rooms)
                if (roomProfiles.TryGetValue(current.Summary.Id, out var profile) &&
                    current.Version == profile.Version) current.Settings = profile.Settings;
            // receivedAt is in monotonic clock seconds. LeaveCooldownText and QueueSeconds use it
            // to extrapolate server time since the reply arrived.
            Snapshot = parsed; receivedAt = clock.Elapsed.TotalSeconds;
            Uncertain = false; FailureReason = null;
            // Ends the start handoff once a match exists but is no longer in progress, unless the
            // game itself controls the match.
            if (!gameControlsMatch && started && parsed.Remote.HasMatch &&
                !InProgress(parsed.Remote.MatchState)) {
                started = false;
                connections.EndHandoff(startMatch, clock.Elapsed.TotalSeconds);
            }
            // Ends the FTL handoff only when the reply concerns that same match and it is no
            // longer in progress.
            if (!gameControlsMatch && ftl && ftlMatch == parsed.Remote.MatchId &&
                !InProgress(parsed.Remote.MatchState)) {
                ftl = false;
                connections.EndHandoff(ftlMatch, clock.Elapsed.TotalSeconds);
            }
            bool roomPresent = parsed.Remote.RoomId.Length > 0;
            bool present = parsed.Remote.PartyId.Length > 0 && parsed.Remote.PartyMemberId.Length > 0;
            // During a silent read, the party disappearing or changing without a pending leave for
            // it is treated as unreliable. The previous snapshot is restored, the state is marked
            // uncertain and the refresh chain is cancelled. receivedAt is moved back by the
            // server-time gap so elapsed-time math on the restored snapshot stays consistent.
            // Example: server times 12:00:00 then 12:00:30 with clock at 500 give receivedAt 470.
            if (silent && previousParty?.Id.Length > 0 && (!present || parsed.Remote.PartyId != previousParty.Id) &&
                pendingPartyLeaveId != previousParty.Id) {
                Snapshot = previous; receivedAt = previousServerTime == null
                    ? receivedAt : clock.Elapsed.TotalSeconds -
                    (parsed.Remote.ServerTimeUtc - previousServerTime.Value).TotalSeconds;
                Uncertain = true; ChangingZone = false;
                silentQueue.Reset();
                silentStart.Reset();
                FailureReason = present ? FixedLobbyCopy.T("TEXT_HTTP_PARTY_MEMBERSHIP_UNCERTAIN") : FixedLobbyCopy.T("TEXT_HTTP_PARTY_LEAVE_UNCERTAIN");
                GuardWindow(); if (!refreshCancellation.IsCancellationRequested) refreshCancellation.Cancel(); return;
            }
            // Silent reads feed the party tracker through Observe, and a room is adopted only once
            // the party counts as stable. A full read adopts the first usable room directly.
            if (!present) activeParty = new FixedAuthoritativeParty();
            else if (silent) {
                activeParty = activeParty.Observe(parsed.Remote.PartyId,
                    parsed.Remote.PartyMemberId, parsed.Remote.PartyOwner,
                    clock.Elapsed.TotalSeconds);
                activeRoom = activeParty.Stable ? FirstUsableRoom(parsed.Remote.Rooms) : null;
            } else activeRoom = FirstUsableRoom(parsed.Remote.Rooms);
            if (!silent) ApplySessionEpoch();
            var remote = parsed.Remote;
            startError = remote.StartError;
            // Ids of rooms this party could enter. Party size is the member count when the party
            // is stable, otherwise the requested invites plus one for the player. Example: 2
            // pending invites count as 3.
            latestOpenRooms = remote.Rooms.Where(
                room => FixedLobbyProtocol.OpenForParty(
                    room, remote.PartyOwner && remote.PartyStable,
                    remote.PartyStable
                        ? remote.PartyMembers.Length
                        : remote.RequestedInvites.Length + 1))
                .Select(r => r.Summary.Id).ToArray();
            // With no rooms listed at all, join locks, ready rounds and full-start state have
            // nothing to refer to and are cleared. A requested room that now appears in the list
            // counts as reached.
            if (remote.Rooms.Length == 0) {
                requestedRoomId = null;
                joinLockedRoom = null; joinUntil = 0; readyRound = null;
                readyUntil = 0; fullStartPending = false; fullStartAttempt = null;
            } else if (remote.Rooms.Any(r => r.Summary.Id == requestedRoomId)) requestedRoomId = null;
            // Entering a different own room bumps syncEpoch and clears the client cursor. Reads
            // still in flight for the old room are then dropped, and the next read is a full one.
            if (roomPresent && ownRoomId != remote.RoomId) { syncEpoch++; ownRoomId = remote.RoomId; client.Cursor = null; }
            if (!roomPresent) ownRoomId = null;
            if (!roomPresent) {
                connections.Clear(); connectionObservations.Clear(); ownQuick = false;
                if (!silent && pendingAbandon == null) GameControlsMatch = false;
            }
            // If the own room changed, any room view is closed. Otherwise a viewed room still in
            // the list is re-rendered, and a viewed room that vanished returns to the match list
            // with a room-gone message.
            if (roomPresent && previousLocation != remote.RoomId) {
                viewingRoom = false; viewingRoomId = null; viewedRoom = null;
                viewedRoomDetail = false; viewedRoomUpdatedAt = -1;
            } else if (viewingRoom && viewingRoomId != null && remote.Rooms.Any(r => r.Summary.Id == viewingRoomId))
                ViewRoom(viewingRoomId);
            else if (viewingRoom) { BackToMatches(); FailureReason = FixedLobbyCopy.T("TEXT_HTTP_ROOM_GONE"); }
            // A stable party that the server no longer reports clears the logged-in marker,
            // together with a pending leave for that same id.
            if (FormUniversalState.LoggedInId != null && activeParty.Stable &&
                string.IsNullOrEmpty(remote.PartyId)) {
                if (pendingPartyLeaveId == FormUniversalState.LoggedInId) pendingPartyLeaveId = null;
                FormUniversalState.LoggedInId = null;
            }
            // The game-controlled flag without an active match clears the confirmation, decoy and
            // ready-round state. A pregame thread capture runs at most once per room.
            if (GameControlsMatch && !ActiveMatch) {
                confirmed = decoyRooms = decoyPlayers = null;
                decoyAcceptedDeadline = decoySeenDeadline = 0;
                readyRound = null; readyUntil = 0;
                if (!threadsRoomAttempted && remote.RoomId.Length > 0)
                    _ = CapturePregameThreadsAsync(remote);
                if (remote.RoomId.Length == 0) leaveCooldownMessage = null;
                GameControlsMatch = false;
            }
            // fullStartAttempt is recomputed on every read. An owner of a full room gets its
            // current key, so a roster change makes CanAutoStartFullRoom true again.
            fullStartAttempt = FullStartContext ? FullStartKey : null;
            fullStartPending = false;
            if (remote.Zone != null) zone = remote.Zone;
            if (remote.MapName != null) map = remote.MapName;
            if (remote.MapSource != null) mapSource = remote.MapSource;
            if (remote.MapStatus != null) mapStatus = remote.MapStatus;
            // firstMapCheckAt records when a new revision was first seen. A non-positive revision
            // resets tracking, which also keeps NeedsMapSessionRenewal false.
            if (remote.MapRevision > 0 && remote.MapRevision != observedMapRevision) {
                observedMapRevision = remote.MapRevision; firstMapCheckAt = clock.Elapsed.TotalSeconds;
            } else if (remote.MapRevision <= 0) {
                observedMapRevision = 0; firstMapCheckAt = 0;
            }
            // A foreign lobby, a map status without the supported_ prefix or a missing workshop id
            // drops the session and cancels the refresh token. A supported_ status without a
            // workshop id is first relabelled workshop_mismatch.
            if (remote.OtherLobby || !mapStatus.StartsWith("supported_", StringComparison.Ordinal) || !remote.MapWorkshopId.HasValue) {
                if (mapStatus.StartsWith("supported_", StringComparison.Ordinal) && !remote.MapWorkshopId.HasValue) mapStatus = "workshop_mismatch";
                if (client.HasSession) { client.ClearSession(); authenticated = false; }
                if (cts != null && !cts.IsCancellationRequested) cts.Cancel();
            }
            // Auto-quick for a lobby owner with no match. players is the largest member count
            // among OPEN rooms, or 0 when none is open. A full read keeps autoQuick only while
            // that count is below capacity. A silent read that sees a new revision with a full
            // room fires a suppressed quick request in the background.
            if (remote.IsLobbyOwner && previous != null && string.IsNullOrEmpty(remote.MatchId)) {
                var players = remote.Rooms.Where(r => r.State == "OPEN")
                    .Select(r => r.Members.Length).DefaultIfEmpty(0).Max();
                if (!silent && autoQuick && !activeFlow) autoQuick = players < client.Capacity;
                if (silent && autoQuick && previous.Revision != remote.Revision && players >= client.Capacity)
                    _ = Task.Run(() => client.ExecuteSuppressedAsync("quick", new Dictionary<string, object>()));
            }
            // A match the game controlled that has just left the in-progress states ends the flow.
            // The leaving match is recorded, the cursor is cleared and the view returns to the
            // match list.
            if (previous != null && InProgress(previous.Remote.MatchState) &&
                !InProgress(remote.MatchState) && gameControlsMatch) {
                gameControlsMatch = false;
                pendingAbandon = null;
                activeFlow = false;
                leavingMatch = previous.Remote.MatchId; client.Cursor = null;
                if (!remote.HasMatch && remote.RoomId.Length == 0)
                    activeParty = new FixedAuthoritativeParty(); syncEpoch++;
                BackToMatches();
                _ = CapturePregameThreadsAsync(current: remote);
            }
            // While viewing a room whose match is still settling entry, the room is polled under
            // the current epoch and refresh token until that settles.
            if (refreshCancellation != null && viewingRoom && viewingRoomId != null &&
                viewedRoom != null && !string.IsNullOrEmpty(viewedRoom.MatchId) &&
                EntrySettlingStates.Contains(viewedRoom.State)) {
                string id = viewedRoom.MatchId;
                _ = PollRoomUntilEntrySettledAsync(
                    id, viewingRoomId, epoch, refreshCancellation);
            }
            GuardWindow();
            // Sounds are worked out by comparing with the previous remote before later state
            // changes, and are suppressed while this session drives a match flow. They play only
            // at the end, after activeRoom is updated.
            int? roomSound = activeFlow ? null : RoomSoundFor(previous?.Remote);
            int? partySound = activeFlow ? null : PartySoundFor(previous?.Remote, present ? parsed.Remote : null);
            int? codeSound = activeFlow ? null : CodeSoundFor(previous?.Remote);
            if (roomSound == 0 && RoomSound == 3) WarmFanfare(1);
            else if (roomSound == 2 && RoomSound == 4) WarmFanfare(3);
            // A zone change counts as successful only for a full read that landed in nextZone. Any
            // other read during a change restores the snapshot from before the change.
            bool cancelledZone = ChangingZone &&
                !(!silent && nextZone != null && zone == nextZone);
            if (cancelledZone) Snapshot = previousZoneSnapshot;
            if (!silent) {
                cancelZoneRequest = false;
                ChangingZone = false;
            }
            BeginZoneHistoryRead(silent);
            if (!silent) {
                _ = ReadCatalogAsync();
            }
            if (!silent) QuickOffersLoaded = false;
            // The activation deadline is kept only while the same match as gameMatch is still in
            // progress.
            if (InProgress(remote.MatchState) && remote.MatchId != gameMatch ||
                !InProgress(remote.MatchState)) activateDueAt = null;
            if (remote.MatchId.Length == 0) confirmed = decoyRooms = decoyPlayers = null;
            // With a match, the active room is the own room. Without one, it is the first usable
            // room, and only once the party is stable.
            activeRoom = remote.MatchId.Length > 0
                ? remote.Rooms.FirstOrDefault(r => r.Summary.Id == remote.RoomId)
                : activeParty.Stable ? FirstUsableRoom(remote.Rooms) : null;
            if (roomSound.HasValue) PlayMenuTone(roomSound.Value);
            if (partySound.HasValue) PlayMenuTone(partySound.Value);
            if (codeSound.HasValue) PlayMenuTone(codeSound.Value);
            if (!activeFlow && previous != null && !ActiveMatch) AutoVotes.ClearIfSettled(
                remote.Rooms, ref autoStart, ref autoRoom, ref autoDecidedAt, clock.Elapsed.TotalSeconds);
            if (autoRoom == null && !fullStartPending) {
                joinLockedRoom = null; joinUntil = 0;
            }
            // When the cursor is reported full, a full read follows unless one is already running.
            if (!Refreshing && cursorFull) _ = RefreshAsync();
        } catch (MatcherRebornException reborn) {
            int epoch = syncEpoch;
            StopGameWatch();
            ApplySessionEpoch();
            Snapshot = FixedLobbyProtocol.ParseServerRemote(reborn.Data,
                WorkshopMaps.Fallback, previous, clock.Elapsed.TotalSeconds,
                GameVersions.Fallback);
            ownRoomId = null;
            roomProfiles.Clear();
            Room = null; OtherZones = new FixedLobbyZone[0];
            ownQuick = false;
            activeFlow = false;
            if (cts != null && !cts.IsCancellationRequested && !gameControlsMatch && reborn.StartsMatch) {
                started = true; startMatch = Snapshot.Remote.MatchId;
                _ = PollAsync(
                    client.ReadAsync("sync", new Dictionary<string, object>()),
                    silent, epoch, cts);
            } else GameControlsMatch = false;
            authenticated = true;
            whatsnew = null;
            manualVisibility = 0; FailureReason = null;
            BeginZoneHistoryRead(silent);
            if (!ActiveMatch) confirmed = decoyRooms = decoyPlayers = null;
            GuardWindow();
        } catch (MatcherUnsupportedMapException error) {
            StopGameWatch();
            ApplySessionEpoch();
            Snapshot = FixedLobbyProtocol.ParseServerRemote(error.Data,
                WorkshopMaps.Fallback, previous, clock.Elapsed.TotalSeconds,
                GameVersions.Fallback);
            ownRoomId = null;
            roomProfiles.Clear();
            Room = null; OtherZones = new FixedLobbyZone[0];
            ownQuick = false; GameControlsMatch = false; activeFlow = false;
            authenticated = true; whatsnew = null;
            manualVisibility = 0; FailureReason = null;
            BeginZoneHistoryRead(silent);
            if (!ActiveMatch) confirmed = decoyRooms = decoyPlayers = null;
            GuardWindow();
        }
         catch (MatcherWorkshopMismatchException error) {
            StopGameWatch();
            ApplySessionEpoch();
            Snapshot = FixedLobbyProtocol.ParseServerRemote(error.Data,
                WorkshopMaps.Fallback, previous, clock.Elapsed.TotalSeconds,
                GameVersions.Fallback);
            ownRoomId = null; roomProfiles.Clear(); Room = null;
            OtherZones = new FixedLobbyZone[0];
            ownQuick = false; GameControlsMatch = false; activeFlow = false;
            authenticated = true; whatsnew = null; manualVisibility = 0;
            FailureReason = null; BeginZoneHistoryRead(silent);
            if (!ActiveMatch) confirmed = decoyRooms = decoyPlayers = null;
            GuardWindow();
        } catch (MatcherRequestException error) {
            // An error that would make an observed command ambiguous resets the session epoch and
            // drops the active flow.
            if (WouldMakeObservedCommandAmbiguous(error)) {
                ApplySessionEpoch();
                activeFlow = false;
            }
            // A startedMatchId in the error data means the server began a match despite the error.
            // It is recorded as started, and unless the game controls the match a sync read is
            // polled.
            string id = error.Data.TryGetValue("startedMatchId", out var coded)
                ? coded as string : null;
            bool startedMatch = !string.IsNullOrEmpty(id);
            if (startedMatch && !gameControlsMatch) {
                if (id.Length > 0) PreserveFailureMatch(id);
                started = true; startMatch = id;
                PollAsync(client.ReadAsync("sync", new Dictionary<string, object>()),
                    silent, syncEpoch, request).Ignore();
            } else if (startedMatch) {
                if (!silent && !started) PreserveFailureMatch(id);
                started = true; startMatch = id;
            }
            if (ChangingZone) Snapshot = previousZoneSnapshot;
            if (!silent) {
                cancelZoneRequest = false;
                ChangingZone = false;
            }
            DisabledWorkshopMap = null;
            // For 502 and 503 the is-var pattern always matches, so the status code alone picks
            // this branch. The snapshot parsed from the error body is then applied like a normal
            // reply.
            if ((error.StatusCode == 502 ||
                 error.StatusCode == 503) &&
                FixedLobbyProtocol.ParseSnapshot(
                    error.Data, WorkshopMaps.Fallback, previous,
                    clock.Elapsed.TotalSeconds, GameVersions.Fallback)
                    is var parsed) {
                previousServerTime = previous?.Remote.ServerTimeUtc;
                Snapshot = parsed; receivedAt = clock.Elapsed.TotalSeconds;
                Uncertain = false;
                authenticated = true;
                latestOpenRooms = parsed.Remote.Rooms.Where(room =>
                    FixedLobbyProtocol.OpenForParty(
                        room, parsed.Remote.PartyOwner && parsed.Remote.PartyStable,
                        parsed.Remote.PartyStable
                            ? parsed.Remote.PartyMembers.Length
                            : parsed.Remote.RequestedInvites.Length + 1))
                    .Select(r => r.Summary.Id).ToArray();
                if (parsed.Remote.Rooms.Any(r => r.Summary.Id == requestedRoomId))
                    requestedRoomId = null;
                activeRoom = parsed.Remote.MatchId.Length > 0
                    ? parsed.Remote.Rooms.FirstOrDefault(r => r.Summary.Id == parsed.Remote.RoomId)
                    : FirstUsableRoom(parsed.Remote.Rooms);
                if (!ActiveMatch) confirmed = decoyRooms = decoyPlayers = null;
                if (parsed.Remote.Zone != null) zone = parsed.Remote.Zone;
                if (parsed.Remote.MapName != null) map = parsed.Remote.MapName;
                if (parsed.Remote.MapSource != null) mapSource = parsed.Remote.MapSource;
                if (parsed.Remote.MapStatus != null) mapStatus = parsed.Remote.MapStatus;
                BeginZoneHistoryRead(silent);
                // Known start and room codes get their own localized text. Otherwise the server's
                // control error is used, and when there is none, the last command error.
                FailureReason = (error.ErrorCode == "MATCH_STARTING_ELSEWHERE" || error.ErrorCode == "MATCH_STARTING_BACKEND" || error.ErrorCode == "MATCH_ALMOST_STARTING" ||
                    error.ErrorCode == "ROOM_ACTIVE" || error.ErrorCode == "MATCH_PROMISE_UNSAFE" || error.ErrorCode == "QUICK_APPOINTMENT_EXISTS") ? L(error.ErrorCode)
                           : string.IsNullOrEmpty(parsed.Remote.ControlError) ? _error
                           : parsed.Remote.ControlError;
            } else {
                // Whether the state becomes uncertain depends on the error code. The exception
                // message is shown only when the body has no error field.
                Uncertain = WashesOut(error.ErrorCode);
                if (!error.Data.ContainsKey("error")) FailureReason = error.Message;
                // A rejected room entry triggers a fresh sync read, unless a connection test was
                // requested. The requested room falls back to the third item of pendingAbandon, or
                // null when none is pending.
                if ((error.ErrorCode == "ROOM_UNAVAILABLE" ||
                        error.ErrorCode == "FULL" ||
                        error.ErrorCode == "LOW_PING" ||
                        error.ErrorCode == "LOW_PING_UNVERIFIED" ||
                        error.ErrorCode == "ROOM_CHANGED") &&
                    requestedConnectionTest == null) {
                    requestedRoomId = pendingAbandon == null ? null : pendingAbandon.Item3;
                    _ = PollAsync(
                        client.ReadAsync("sync",
                            new Dictionary<string, object>()),
                        silent, syncEpoch, request);
                }
                // Unsupported map: the snapshot is built directly from the error data, merged with
                // the previous remote's zones. ServerOffsetSeconds comes from the server-time
                // difference, or is carried over when the server sent no time.
                if (error.ErrorCode == "UNSUPPORTED_MAP" ||
                    error.ErrorCode == "UNSUPPORTED_MAP_VERSION") {
                    var serverRemote = FixedLobbyProtocol.ApplyBelongingZones(
                        FixedLobbyProtocol.ParseServerRemote(
                            error.Data, WorkshopMaps.Fallback,
                            previous?.Remote, clock.Elapsed.TotalSeconds,
                            GameVersions.Fallback),
                        previous?.Remote);
                    previousServerTime =
                        previous?.Remote.ServerTimeUtc ?? serverRemote.ServerTimeUtc;
                    Snapshot = new FixedLobbySnapshot {
                        Remote = serverRemote,
                        Cursor = serverRemote.Cursor,
                        ReceivedAt = clock.Elapsed.TotalSeconds,
                        ServerOffsetSeconds = serverRemote.ServerTimeUtc == null
                            ? previous?.ServerOffsetSeconds
                            : clock.Elapsed.TotalSeconds -
                                (serverRemote.ServerTimeUtc.Value - DateTime.UtcNow)
                                .TotalSeconds
                    };
                    receivedAt = clock.Elapsed.TotalSeconds;
                    authenticated = true;
                    Room = null; ownRoomId = null; mapHelp = serverRemote.FailoverHelp;
                    if (serverRemote.MapName != null) map = serverRemote.MapName;
                    if (serverRemote.MapStatus != null) mapStatus = serverRemote.MapStatus;
                }
                // When the match zone or same-region play is unavailable, the client switches to
                // the other of the two listed zones and polls a sync read. It does this only when
                // the client is not already in that zone.
                if (error.ErrorCode == "MATCH_ZONE_UNAVAILABLE" ||
                    error.ErrorCode == "SAME_REGION_UNAVAILABLE") {
                    string recommended = string.Equals(zone, "US East", StringComparison.Ordinal)
                        ? "US West" : "US East";
                    if (!string.Equals(client.Zone, recommended, StringComparison.Ordinal)) {
                        _ = client.ChangeZoneAsync(recommended);
                        _ = PollAsync(
                            client.ReadAsync("sync",
                                new Dictionary<string, object>()),
                            silent, syncEpoch, request);
                    }
                }
                if (error.ErrorCode == "MATCH_NOT_ACTIVE")
                    GameControlsMatch = false;
            }
            // Every request error ends the background sync chain, so it has to be restarted
            // explicitly afterwards.
            GuardWindow(); StopBackgroundSync();
        } catch (Exception ignored) {
            FixedBackgroundFailures.Record("api", ignored);
            int epoch = syncEpoch;
            if (ChangingZone && !(nextZone != null && string.Equals(zone, nextZone, StringComparison.Ordinal))) Snapshot = previousZoneSnapshot;
            if (!silent) {
                cancelZoneRequest = false;
                ChangingZone = false;
            }
            if (!IsClosed) {
                Uncertain = true;
                FailureReason = MatcherClient.Normalize(ignored.Message);
                GuardWindow();
            }
            if (!IsClosed && !silent && ApplyCachedMapAfterOutage(epoch)) client.Dispose();
            else if (!IsClosed) foreach (var row in client.TrustedMapsSnapshot()) PreferredWorkshopMaps.Upsert(
                client.Zone, row.Item1, row.Item2, null);
        } finally {
            // Runs after every outcome. A zone retry requested during this sync is rescheduled
            // once the zone task slot is cleared.
            bool repeatZone = zoneRetryWanted;
            activeZoneTask = null;
            if (repeatZone && !IsClosed) RescheduleZone();
        }
    }

    /// <summary>
    /// The zone and epoch are captured before the read. A result arriving after a zone switch or
    /// epoch bump is dropped. On failure OtherZones keeps its value and OtherZonesLoaded is not
    /// set.
    /// </summary>
    private async Task ReadOtherZonesAsync() {
        string current = zone;
        int epoch = syncEpoch;
        FixedLobbyZone[] zones;
        try {
            zones = await FixedLobbySync.ReadOtherZonesAsync(client, zone);
        } catch (Exception error) {
            FixedBackgroundFailures.Record("other zones", error);
            zones = null;
        }
        if (IsClosed || zone != current || epoch != syncEpoch) return;
        if (zones != null) {
            OtherZones = zones;
            OtherZonesLoaded = true;
        }
        otherZonesTask = null;
        otherZonesCts?.Cancel();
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
    /// Reads game versions, then the map catalog. A failed version read is swallowed so the catalog
    /// read still runs. Neither runs its update once the session is closed.
    /// </summary>
    private async Task ReadCatalogAsync() {
        try {
            var reply = await client.ReadAsync("gameVersions", new Dictionary<string, object>());
            if (!IsClosed && reply.Data.TryGetValue("versions", out var rows)) GameVersions.Update(rows as IEnumerable<object>);
        } catch { }
        if (IsClosed || await MapCatalog.TryReadAsync(client, WorkshopMaps.Pier, map => Map = map)) return;
    }

    /// <summary>
    /// Collects up to four ping candidates from the known servers and the snapshot's fastest
    /// servers, and returns when there are none. Servers are then sorted by latency with NaN last.
    /// The top eight are serialized as host,latency pairs, with -1 for NaN. The own room's entry is
    /// updated with the fastest host.
    /// </summary>
    private async Task MeasurePingsAsync() {
        var candidates = FixedLobbyServerSources.Ping(Servers).Concat(
            FixedLobbyServerSources.Ping(Snapshot == null ? null : Snapshot.Remote.FastestServers)).Take(4).ToArray();
        if (candidates.Length == 0) return;
        await Task.Yield();
        if (!IsClosed) {
            Servers = Servers.OrderBy(s => double.IsNaN(s.Latency) ? double.MaxValue : s.Latency).ToArray();
            servers = string.Join(";", Servers.Take(Math.Min(Servers.Length, 8)).Select(s => s.Host + "," + (double.IsNaN(s.Latency) ? -1 : s.Latency)));
            if (Room != null) {
                // Room numbers are one-based. Example: room 3 updates Rooms[2], and an
                // out-of-range index is skipped.
                int index = Room.Summary.Number - 1;
                if (index >= 0 && index < Rooms.Length) {
                    Rooms[index].Server = Servers[0].Host; Rooms[index].ServerLatency = Servers[0].Latency;
                }
            }
        }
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
    /// Passes fullStart as true, so CommandCoreAsync skips its CanWrite check. Nothing is sent
    /// unless PendingFullStart is true.
    /// </summary>
    public Task AutoStartFullRoomAsync() {
        if (PartyInboxOnly || !(PendingFullStart ?? false)) return Task.CompletedTask;
        fullStartPending = false;
        return CommandCoreAsync(Room, "start", null, true);
    }

    /// <summary>
    /// The round is recorded as answered and the deadline cleared before sending. CanAutoReady then
    /// stays false for this round even if the command fails.
    /// </summary>
    public Task AutoReadyAsync() {
        var round = PendingReadyRound;
        if (round == null) return Task.CompletedTask;
        answeredReadyRound = round;
        readyRound = null;
        readyUntil = 0;
        return CommandCoreAsync(Room,
            (PendingReadyValue ?? false) ? "ready" : "unready",
            new Dictionary<string, object> { ["check"] = round });
    }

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

    /// <summary>
    /// Tries each candidate zone in turn. Each attempt switches the client, resets room, party and
    /// flow state, and runs a full refresh. It succeeds only if the epoch is unchanged, a certain
    /// snapshot exists and the zone now equals the candidate. A cancellation, or an error showing
    /// the change never started, stops the loop. Every exit other than success falls through to a
    /// final refresh.
    /// </summary>
    public async Task ChangeZoneAsync(string zone) {
        if (Busy || string.IsNullOrEmpty(zone) || IsClosed) return;
        working = true;
        StopBackgroundSync();
        nextZone = zone;
        signal = silentLobby ? Signal.Locked : Signal.Working;
        FailureReason = null; cancelZoneRequest = false; ChangingZone = true;
        var candidates = ZoneChoice.Candidates(zone, silentAutoZonePing);
        foreach (var candidate in candidates) {
            if (IsClosed || cancelZoneRequest) break;
            int epoch = syncEpoch;
            var previous = Snapshot;
            previousZoneSnapshot = Snapshot;
            try {
                await client.ChangeZoneAsync(candidate, includeSameRegion: true);
                if (IsClosed || cancelZoneRequest) break;
                if (silentAutoZonePing) sameZoneFailures = 0;
                else if (activeParty.Stable) activeParty = new FixedAuthoritativeParty();
                ownRoomId = null; roomProfiles.Clear(); activeRoom = null; Room = null;
                ownQuick = false; autoQuick = false; OtherZones = new FixedLobbyZone[0];
                GameControlsMatch = false; activeFlow = false; started = false;
                oldMode = startMode = null;
                leaveCooldownMessage = null; silentLobby = false;
                await RefreshAsync();
                if (IsClosed || cancelZoneRequest) break;
                if (epoch != syncEpoch || Snapshot == null || Uncertain ||
                    !string.Equals(zone, candidate, StringComparison.Ordinal)) {
                    break;
                }
                cancelZoneRequest = false; ChangingZone = false;
                return;
            } catch (Exception error) {
                // A failed attempt restores the pre-attempt snapshot and puts the requested zone
                // back on the client.
                Snapshot = previous;
                if (!IsClosed && !string.Equals(client.Zone, zone, StringComparison.Ordinal))
                    client.Zone = zone;
                if (error is OperationCanceledException ||
                    MatcherRequests.ZoneChangeNeverStarted(error)) break;
            }
        }
        FailureReason = null; ChangingZone = false; OtherZones = new FixedLobbyZone[0];
        await RefreshAsync(); FailureReason = null;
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
    /// Runs one room, party or match command. BeginWrite pauses background sync. The send goes
    /// through gateway recovery, and the result is confirmed from the reply or through refreshes.
    /// Known errors go to HandleRoomErrorAsync. The finally block always clears Busy and decides
    /// how syncing resumes.
    /// </summary>
    private async Task CommandCoreAsync(FixedLobbyRoom room, string command,
        Dictionary<string, object> body, bool fullStart,
        string matchToAbandon = null) {
        if (!fullStart && !CanWrite) return;
        // A ready answer marks its check as ending. Each command then clears the start or abandon
        // confirmation it does not belong to.
        if (command == "ready") { endingReadyRounds.Add(room.ReadyCheckId); CloseReadyTranslation(false); }
        if (command == "unready") CloseReadyTranslation(true);
        else if (command == "start") startConfirmation = false; else if (command != "abandon" && command != "abandon-preconnect")
            abandonConfirmation = false;
        // && binds tighter than ||. Invites, or any command other than join, leave, party or
        // partyJoin aimed at a room that is not the own room, keep the running refresh. So does
        // any command on the requested room.
        bool preserveRefresh = command == "invite" || command == "uninvite" ||
            command != "join" && command != "leave" && command != "party" && command != "partyJoin" &&
            room.Summary.Id != ownRoomId || requestedRoomId == room.Summary.Id;
        // Critical commands are tracked per match when the room has one, otherwise per room id.
        string lifecycleMatch = string.IsNullOrEmpty(room.MatchId)
            ? room.Summary.Id : room.MatchId;
        if (command == "leave" || command == "kick" || command == "ready" ||
            command == "unready" || command == "start" || command == "move") {
            lifecycle.StartCriticalCommand(lifecycleMatch);
        }
        working = true;
        BeginWrite(preserveRefresh);
        Signal before = signal;
        FixedLobbyData previousRemote = Snapshot == null ? null : Snapshot.Remote;
        var originalMembers = room.Members.Select(m => m.Id).ToArray();
        // Only for room number 0: the party's member ids, or just the player's own session id.
        // Empty ids are dropped. Other rooms get null, which PartyRosterSeated counts as seated.
        var targetMembers = room.Number == 0 ? (
            activeParty.PartyId.Length > 0 ? activeParty.MemberIds :
            new[] { client.SessionPublicId ?? "" }).Where(id => id.Length > 0)
            .ToArray() : null;
        string ownPartyBefore = Party?.Id;
        // A join opens an entry stamp and needs a lease for it. Without a lease the command throws
        // before any request is sent.
        long entryStamp = command == "join" ? entrance.Open(matchToAbandon) : 0;
        string entryLease = command == "join" ? entrance.Lease(entryStamp) : null;
        if (command == "join" && entryLease == null)
            throw new MatcherRequestException(0, new Dictionary<string, object>
            { ["error"] = L("TEXT_HTTP_ROOM_ENTRY_CHANGED") });
        _error = null;
        try {
            // The whole send, confirm and apply sequence is retried as one unit on gateway
            // timeouts.
            await ExecuteWithPartyGatewayRecoveryAsync(async () => {
                MatcherReply reply;
                try {
                    reply = await RoomRequestAsync(room.Number, command, body);
                } catch (Exception error) when (
                    MatcherRequests.ShouldResolveIndeterminateMutation(error)) {
                    // When the outcome is indeterminate, a join whose party is confirmed seated
                    // counts as done and yields an empty reply. Anything else is rethrown.
                    if (JoinedPartyConfirmed(room, originalMembers,
                            ownPartyBefore, false))
                        return new MatcherReply(
                            new Dictionary<string, object>());
                    throw;
                }
                if (command == "ready" || command == "join") Sounds.ServerEcho(Constants.ReadySync.Ready);
                else if (command == "unready") Sounds.ServerEcho(Constants.ReadySync.Unready);
                try {
                    // If neither the reply nor the follow-up refreshes show the expected room, and
                    // the party is not confirmed seated, the command fails with a room-changed
                    // error after a refresh.
                    if (!await ConfirmRoomReplyAsync(room, command, body, reply, targetMembers) &&
                        !JoinedPartyConfirmed(room, originalMembers, ownPartyBefore, false)) {
                        await RefreshAsync(); signal = before;
                        throw new FixedLobbyOperationException(
                            L("TEXT_HTTP_ROOM_CHANGED"), "Room changed before action");
                    }
                } catch (FixedLobbyOperationException) {
                    throw;
                } catch (Exception) {
                    if (!JoinedPartyConfirmed(room, originalMembers, ownPartyBefore, false))
                        throw;
                }
                if (command == "start") startConfirmation = false; else if (command != "abandon" &&
                    command != "abandon-preconnect") abandonConfirmation = false;
                if (command == "testServers")
                    Sounds.Combat(ReplyData(reply)["low"] as bool? == true);
                if (command == "join" && requestedRoomId == room.Summary.Id)
                    requestedRoomId = null;
                // Checked against the remote as it was before the command: a heartbeat with a
                // match, or an already-connecting match under game control.
                bool heardBeforePromise = previousRemote != null &&
                    previousRemote.MatchState == "HEARTBEAT" &&
                    previousRemote.HasMatch && gameControlsMatch;
                bool promiseAlreadyStarted = previousRemote != null &&
                    previousRemote.MatchState == "CONNECTING" && gameControlsMatch;
                if (command == "ready" && heardBeforePromise) {
                    Sounds.ServerEcho(Constants.ReadySync.Unready);
                }
                if (command == "join" && promiseAlreadyStarted) {
                    Sounds.ServerEcho(Constants.ReadySync.Ready);
                }
                await HandleRoomCommandReplyAsync(command, reply,
                    heardBeforePromise || promiseAlreadyStarted);
                // Leaving bumps the epoch and forgets both sync tasks, so no pre-leave read can
                // reapply the old room. It also resets quick, flow, party and room markers.
                if (command == "leave") {
                    syncEpoch++; refreshTask = null; watchTask = null;
                    ownQuick = autoQuick = false;
                    activeFlow = false;
                    activeParty = new FixedAuthoritativeParty();
                    if (pendingAbandon == null && !EndingReadyRound)
                        GameControlsMatch = false; fullStartAttempt = null;
                    ownRoomId = null;
                    requestedRoomId = null;
                    leaveCooldownMessage = null;
                }
                signal = command == "join" ? Signal.WaitingPlayers : before;
                silentLobby = false;
                // With preserveRefresh the still-live watch token becomes the refresh token, so
                // the full sync started below runs under it.
                if (preserveRefresh && watchCancellation != null && !watchCancellation.IsCancellationRequested)
                    refreshCancellation = watchCancellation;
                if (refreshCancellation != null && !refreshCancellation.IsCancellationRequested)
                    _ = SyncCoreAsync(null, refreshCancellation);
                return reply;
            }, command);
            if (command == "join")
                room.Searching = !string.IsNullOrEmpty(FormLocal.RunID);
        } catch (FixedLobbyBlockedException) {
            throw;
        } catch (FixedLobbyOperationException) {
            throw;
        } catch (MatcherRequestException error) {
            Uncertain = WashesOut(error.ErrorCode);
            await HandleRoomErrorAsync(command, error, refreshCancellation);
        } catch (Exception ignored) {
            FixedBackgroundFailures.Record("api", ignored);
            authenticated = Uncertain = false;
            if (command == "join" && JoinedPartyConfirmed(
                    room, originalMembers, ownPartyBefore, false)) return;
            await RefreshAsync();
        } finally {
            if (command == "join" && matchToAbandon != null)
                entrance.Seal(entryStamp);
            else if (command == "join") entrance.Close(entryStamp);
            Busy = false;
            if (IsClosed) {
                if (!preserveRefresh) FinishShutdown();
            } else if (FormLocal.queueCancel && _error != null) { }
            else if (FormLocal.queueCancel && matchToAbandon == null)
                await SilentCancelAsync();
            else if (preserveRefresh) ScheduleAfterWatch(null);
            else {
                Sounds.SuppressNextMenuEcho();
                Sounds.Invalid();
                _ = RefreshAsync();
            }
        }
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
    /// Tries the reply first. Otherwise it refreshes up to three times, with waits of 0, 200 and
    /// 400 ms (200 shifted left by attempt-1), and succeeds once Room matches the target's id and
    /// number.
    /// </summary>
    private async Task<bool> ConfirmRoomReplyAsync(FixedLobbyRoom target,
        string command, IDictionary<string, object> body, MatcherReply reply,
        string[] partyMembers = null) {
        if (ApplyOpenRoomReply(target, command, body, reply, partyMembers)) return true;
        for (int attempt = 0; attempt < 3; attempt++) {
            if (attempt > 0) await Task.Delay(200 << (attempt - 1));
            await RefreshAsync();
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
    /// Up to three sends. A gateway timeout, 502 or 503 waits 500 ms, then 1000 ms, refreshing in
    /// between. If a refresh leaves the snapshot in a zone other than the client's, the send stops
    /// with a context-named error.
    /// </summary>
    private async Task<T> ExecuteWithPartyGatewayRecoveryAsync<T>(
        Func<Task<T>> send, string context) {
        try {
            return await send();
        } catch (MatcherRequestException error) when (
            Snapshot != null &&
            (error.ErrorCode == MatcherClient.GatewayTimeoutCode ||
            error.StatusCode == 502 || error.StatusCode == 503)) {
            await Task.Delay(500);
            await RefreshAsync();
            bool sameObservation = Snapshot != null &&
                Snapshot.Remote.Zone == client.Zone;
            if (!sameObservation)
                throw new MatcherRequestException(0,
                    new Dictionary<string, object> { ["error"] = context + " cannot run safely after the server-list refetch." },
                    context + " cannot run safely after the server-list refetch.");
            try {
                return await send();
            } catch (MatcherRequestException retryError) when (
                retryError.ErrorCode == MatcherClient.GatewayTimeoutCode ||
                retryError.StatusCode == 502 || retryError.StatusCode == 503) {
                await Task.Delay(1000);
                await RefreshAsync();
                sameObservation = Snapshot != null &&
                    Snapshot.Remote.Zone == client.Zone;
                if (!sameObservation)
                    throw new MatcherRequestException(0,
                        new Dictionary<string, object> { ["error"] = context + " cannot run safely after the server-list refetch." },
                        context + " cannot run safely after the server-list refetch.");
                return await send();
            }
        }
    }

    /// <summary>
    /// Maps the command name to its client call; anything unlisted becomes a numbered room request.
    /// </summary>
    private async Task<MatcherReply> RoomRequestAsync(int number,
        string command, IDictionary<string, object> body) {
        var request = command == "testServers" ? client.RoomTestAsync(body)
            : command == "abandon" || command == "abandon-preconnect" ? client.AbandonMatchAsync(true)
            : command == "party" ? client.PartyAsync(body)
            : command == "partyInvite" ? client.PartyInviteAsync(body)
            : command == "partyInviteCancel" ? client.PartyInviteCancelAsync(body)
            : command == "partyJoin" ? client.PartyJoinAsync(body)
            : command == "partyLeave" ? client.PartyLeaveAsync()
            : client.RoomAsync(number, command, body);
        return await ExecuteWithPartyGatewayRecoveryAsync(() => request,
            "This party action");
    }

    /// <summary>
    /// The text is trimmed, and null becomes empty. Cooldown and rate history are recorded only
    /// after MutateAsync returns, so a failed send leaves them unchanged.
    /// </summary>
    public async Task SendChatAsync(string text) {
        var body = new Dictionary<string, object> { ["text"] = (text ?? "").Trim() };
        await MutateAsync("chat", body);
        double now = clock.Elapsed.TotalSeconds;
        chatUntil = now + 3; chatTimes.Add(now); ChatSent = DateTime.UtcNow.Ticks;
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
    /// Sends using a minimal copy of the own room that holds only its ids and number.
    /// </summary>
    internal async Task StartConnectionTestAsync() {
        if (!CanStartConnectionTest) return;
        await CommandCoreAsync(new FixedLobbyRoom {
            Summary = new FixedLobbySummary { Id = Room.Summary.Id, Number = Room.Summary.Number },
            Number = Room.Number
        }, "testServers", null, false);
        requestedConnectionTest = null;
    }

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
    /// A negative report waits 9.5 seconds first and is sent without the match id. Failures are
    /// recorded, and Finish always runs.
    /// </summary>
    private async void SendConnectionObservationAsync(string match, bool positive) {
        if (!positive) await Task.Delay(9500);
        try {
            var parameters = new Dictionary<string, object>();
            if (positive) parameters["match_id"] = match;
            var reply = await client.ReadAsync("connectionObservation", parameters);
            bool silent = FixedBackgroundRead.SkipActive("connectionObservation");
            if (!silent) PollAsync(Task.FromResult(reply), true, syncEpoch, null).Throw();
        } catch (Exception ignored) { FixedBackgroundFailures.Record("connection", ignored); }
        finally { connectionObservations.Finish(match, clock.Elapsed.TotalSeconds); }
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
    /// The next-read time is set whether the read succeeds or fails.
    /// </summary>
    private async Task<MatcherPlayerConnectionStatus> ReadMatchEntryCoreAsync(string id) {
        try {
            return await client.MatchEntryAsync(
                new Dictionary<string, object> { ["match_id"] = id });
        } finally {
            entryReadUntil = clock.Elapsed.TotalSeconds +
                FixedBroadcastEndpoints.EntryReadSeconds;
        }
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

/*
 * Sends one room command for the lobby session: it checks local state before any network call,
 * then confirms the result against the server. CommandCoreAsync first runs synchronous checks
 * (writability, room identity and version, ownership, editability, passwords). It then marks the
 * session busy with BeginWrite, waits for any refresh in progress on ready and start, and checks
 * the live snapshot again. A join may re-read the room list, abandon a match, or leave the current
 * room, and each step re-checks that zone, party and visibility are unchanged. Uncertain stays set
 * from the reply until ConfirmRoomReplyAsync has reconciled state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelreRa {
    public sealed partial class FixedLobbySession : IDisposable {
        /// <summary>
        /// For every command except join, the caller's room must match the session's Room by Id and
        /// Version, so a command built from a stale view is rejected. matchToAbandon names a match
        /// to release before joining.
        /// </summary>
        async Task CommandCoreAsync(FixedLobbyRoom room, string command, Dictionary<string, object> body, bool fullStart = false, string matchToAbandon = null) {
            // Splits the room_sync_confirmed log into time before the write, time of the write,
            // and time to confirm.
            var writePerf = Stopwatch.StartNew();
            // The join baseline below is captured before any await, so later checks can tell
            // whether the remote room, zone or party changed meanwhile.
            string password = null;
            string joinRemoteRoomId = null;
            string joinZone = null;
            string joinPartyId = null;
            string[] expectedJoinUsers = null;
            // The party admission key as the caller saw it; party-shuffle joins compare it after
            // re-reading the room list.
            var partyAdmissionKey = PartyAdmissionKey(room);
            if (!CanWrite) throw new InvalidOperationException("Lobby is not writable");
            if (command != "join" && (Room == null || room == null || Room.Summary.Id != room.Summary.Id || Room.Version != room.Version)) throw new InvalidOperationException(L.T("房间状态已变化，请刷新后重试。"));
            if (command == "join") {
                if (room == null) throw new InvalidOperationException(L.T("房间状态已变化，请刷新后重试。"));
                if (JoinCooldown(room.Summary.Id) > 0) throw new InvalidOperationException(L.T("请等待入房冷却结束后重试。"));
                // The party entry issue is shown when there is one, otherwise a generic retry
                // message.
                if (!CanJoinRoom(room, matchToAbandon)) { var joinIssue = PartyRoomEntryIssue(room); throw new InvalidOperationException(joinIssue.Length > 0 ? joinIssue : L.T("暂时无法加入此房间，请刷新后重试。")); }
                // A missing password key gives an empty string, and a non-string value gives null
                // through the as cast.
                password = body != null && body.ContainsKey("password") ? body["password"] as string : "";
                if (RoomJoinRequiresPassword(room) && !ValidPassword(password)) throw new InvalidOperationException(L.T("密码须为4位数字。"));
                joinRemoteRoomId = Snapshot.Remote.RoomId;
                joinZone = client.Zone;
                joinPartyId = HasTeam ? Party.Id : null;
            }
            else if (command == "start" || command == "settings" || command == "kick" || command == "cancel-queue") { if (!Owner) throw new InvalidOperationException(L.T("只有房主可以执行此操作。")); }
            // Moves are refused while any member is unreported.
            if (command == "move" && Room.UnreportedMembers > 0) throw new InvalidOperationException(L.T("房间状态已变化，请刷新后重试。"));
            if ((command == "settings" || command == "kick" || command == "move") && !Editable) throw new InvalidOperationException(L.T("房间正在准备或启动，暂不能修改。"));
            // Party-shuffle rooms refuse any settings body that touches shuffle.
            if (command == "settings" && room.PartyShuffle && body != null && body.ContainsKey("shuffle")) throw new InvalidOperationException(FixedLobbyCopy.T("TEXT_HTTP_SHUFFLE_PARTY_TIP"));
            // Start returns silently, without error, when the room isn't Editable, when a full
            // start runs outside FullStartContext, or when a normal start targets a RANK room.
            if (command == "start" && (!Editable || (fullStart ? !FullStartContext : room.Mode == "RANK"))) return;
            if (command == "ready" && !CanRespondReady) return;
            // Setting a password requires PRIVATE visibility, taken from the body if given, else
            // from the room. For example, a body with a password and visibility PUBLIC throws.
            if (command == "settings" && body != null && body.ContainsKey("password")) {
                var visibility = body.ContainsKey("visibility") ? body["visibility"] as string : room.Visibility;
                if (visibility != "PRIVATE" || !ValidPassword(body["password"] as string)) throw new InvalidOperationException(L.T("密码须为4位数字。"));
            }
            var readyStart = command == "ready" || command == "start";
            // The finally block clears Busy and startingRoomId whatever the outcome.
            BeginWrite(readyStart);
            try {
                // Ready and start wait for the pending refresh, so the checks below read a fresh
                // snapshot.
                if (readyStart && Refreshing) await refreshTask;
                var responseConsistent = false;
                // The state is checked again after the await. If any clause fails, nothing is sent
                // and the method returns normally. For ready, the ready check id and deadline must
                // be unchanged.
                if ((!fullStart || (FullStartContext && !Uncertain && !Snapshot.Remote.Maintenance && !Snapshot.Remote.OtherLobby)) &&
                    (command != "ready" || (LobbyWritable && ReadyResponseContext && Room.Summary.Id == room.Summary.Id && Room.ReadyCheckId == room.ReadyCheckId && Room.ReadyDeadlineUtc == room.ReadyDeadlineUtc)) &&
                    (command != "start" || (LobbyWritable && Owner && Room.Summary.Id == room.Summary.Id && Room.Version == room.Version && Room.State == "OPEN" && !Room.Queued && !ActiveMatch))) {
                    if (command == "join") {
                        FixedLobbyRoom expectedJoin = null;
                        var targetId = room.Summary.Id;
                        var expectedVisibility = room.Visibility;
                        // A party joining a shuffle room re-reads the rooms and needs the same
                        // admission key, or it aborts.
                        if (room.PartyShuffle && Party != null) {
                            await Read();
                            expectedJoin = Snapshot.Remote.Rooms.FirstOrDefault(x => x.Summary.Id == targetId);
                            if (PartyAdmissionKey(expectedJoin) != partyAdmissionKey) throw new InvalidOperationException(L.T("房间状态已变化，请刷新后重试。"));
                        }
                        // The abandon path validates twice: once before releasing the match, and
                        // once after it against the refreshed snapshot.
                        if (!string.IsNullOrEmpty(matchToAbandon)) {
                            var expectedAbandon = Snapshot.Remote.Rooms.FirstOrDefault(x => x.Summary.Id == targetId);
                            if (!JoinEligibility(expectedAbandon, matchToAbandon) || !LobbyWritable || expectedAbandon.Visibility != expectedVisibility || Snapshot.Remote.RoomId != joinRemoteRoomId || client.Zone != joinZone || (HasTeam ? Party.Id : null) != joinPartyId)
                                throw new InvalidOperationException(L.T("暂时无法加入此房间，请刷新后重试。"));
                            await ReleaseMatchForRoomEntryAsync(matchToAbandon);
                            // After release the remote room id may become empty or stay the same;
                            // any other room id aborts the join.
                            if (!string.IsNullOrEmpty(Snapshot.Remote.RoomId) && Snapshot.Remote.RoomId != joinRemoteRoomId) throw new InvalidOperationException(L.T("房间状态已变化，请刷新后重试。"));
                            // The baseline moves to the post-release room id, so the final check
                            // compares against it.
                            joinRemoteRoomId = Snapshot.Remote.RoomId;
                            expectedAbandon = Snapshot.Remote.Rooms.FirstOrDefault(x => x.Summary.Id == targetId);
                            if (!JoinEligibility(expectedAbandon, null) || !LobbyWritable || expectedAbandon.Visibility != expectedVisibility || client.Zone != joinZone || (HasTeam ? Party.Id : null) != joinPartyId || PartyAdmissionKey(expectedAbandon) != partyAdmissionKey)
                                throw new InvalidOperationException(L.T("暂时无法加入此房间，请刷新后重试。"));
                        }
                        // room is swapped for the fresh snapshot entry, so every later step uses
                        // its current Number, Zone and Visibility.
                        room = Snapshot.Remote.Rooms.FirstOrDefault(x => x.Summary.Id == targetId);
                        if (room == null) throw new InvalidOperationException(L.T("房间状态已变化，请刷新后重试。"));
                        // HasUnfinishedMatch after an abandon means the release did not take
                        // effect.
                        if (!JoinEligibility(room, null) || !LobbyWritable || (!string.IsNullOrEmpty(matchToAbandon) && HasUnfinishedMatch)
                            || Snapshot.Remote.RoomId != joinRemoteRoomId || client.Zone != joinZone || room.Visibility != expectedVisibility || (HasTeam ? Party.Id : null) != joinPartyId)
                            throw new InvalidOperationException(L.T("暂时无法加入此房间，请刷新后重试。"));
                        // Checked again because the fresh room may now require a password.
                        if (RoomJoinRequiresPassword(room) && !ValidPassword(password)) throw new InvalidOperationException(L.T("密码须为4位数字。"));
                        // Party member ids that confirmation must find in the joined room.
                        if (IsPartyRoomEntry(room)) expectedJoinUsers = Party.Members.Select(member => member.Id).ToArray();
                    }
                    await CheckIdentity();
                    // The client zone is switched to the target room's zone before requests go
                    // out. The leave branch below switches it to the old room's zone and back.
                    client.Zone = room.Zone;
                    Log.Info("lobby", "room_command", command + "; room=" + room.Number + "; zone=" + room.Zone);
                    // A join from another room leaves that room first, except for a party joining
                    // a shuffle room.
                    if (command == "join" && Room != null && Room.Summary.Id != room.Summary.Id && !(room.PartyShuffle && Party != null)) {
                        var leaveRoom = Room;
                        client.Zone = leaveRoom.Zone;
                        MatcherReply leaveReply = await RoomRequestAsync(leaveRoom.Number, "leave", null);
                        // Uncertain is raised between the reply and its confirmation, so a failure
                        // during confirmation leaves it set.
                        Uncertain = true;
                        await ConfirmRoomReplyAsync(leaveRoom, "leave", null, leaveReply, null);
                        // Still being in a room after the confirmed leave aborts before joining.
                        if (Room != null) throw new InvalidOperationException(L.T("房间状态已变化，请刷新后重试。"));
                        Uncertain = false;
                        // Lets roomWriteStarting fire for the join that follows.
                        responseConsistent = true;
                        var joinTarget = Snapshot.Remote.Rooms.FirstOrDefault(x => x.Summary.Id == room.Summary.Id);
                        // After the leave, the remote room id must be empty and the target must
                        // still be joinable with the same visibility and party.
                        if (!JoinEligibility(joinTarget, null) || !LobbyWritable || !string.IsNullOrEmpty(Snapshot.Remote.RoomId) || joinTarget.Visibility != room.Visibility || (HasTeam ? Party.Id : null) != joinPartyId) throw new InvalidOperationException(L.T("暂时无法加入此房间，请刷新后重试。"));
                        room = joinTarget;
                        client.Zone = room.Zone;
                    }
                    // activeFlow, GameControlsMatch and ownRoomId are set before the request, so
                    // they are already in place while it is in flight.
                    if (command == "start" || command == "ready") activeFlow = true;
                    if (command == "start" || command == "ready") {
                        GameControlsMatch = false;
                        ownRoomId = room.Summary.Id;
                    }
                    if (command == "start") startingRoomId = room.Summary.Id;
                    // Records which full start was attempted.
                    if (command == "start" && FullStartContext) fullStartAttempt = FullStartKey;
                    // Marks the current ready round as answered.
                    if (command == "ready") answeredReadyRound = readyRound;
                    var beforeWriteMs = writePerf.ElapsedMilliseconds;
                    // Only join goes through party gateway recovery. The task is started before
                    // the callback below, so the callback runs while the request is in flight.
                    var commandTask = command == "join" ? ExecuteWithPartyGatewayRecoveryAsync(() => RoomRequestAsync(room.Number, command, body), "join") : RoomRequestAsync(room.Number, command, body);
                    if (responseConsistent && roomWriteStarting != null) roomWriteStarting();
                    MatcherReply reply = await commandTask;
                    var writeCompletedMs = writePerf.ElapsedMilliseconds;
                    Log.Info("lobby", "room_command_ack", command + "; room=" + room.Number + "; zone=" + room.Zone);
                    Uncertain = true;
                    // Set before confirmation so the pending join target is known during the sync.
                    if (command == "join") requestedRoomId = room.Summary.Id;
                    // The result says whether the write reply alone confirmed the change; it is
                    // logged as the source.
                    var confirmedByWriteReply = await ConfirmRoomReplyAsync(room, command, body, reply, expectedJoinUsers);
                    // Records the ready round begun by this start while the room shows an active
                    // ready check.
                    if (command == "start" && HasActiveReadyCheck && Room.Summary.Id == room.Summary.Id) startedReadyRound = ReadyRoundKey(Room);
                    startingRoomId = null;
                    if (command == "join") {
                        // A join counts only when Room is the target, lists the player, and the
                        // party check passes.
                        if (Room == null || Room.Summary.Id != room.Summary.Id || !Room.Members.Any(m => m.IsSelf) || !JoinedPartyConfirmed(Room, expectedJoinUsers, joinPartyId, confirmedByWriteReply)) throw new InvalidOperationException(L.T("服务器尚未确认加入房间，请刷新后查看。"));
                    }
                    // A leave that still shows the same room is treated as a state change.
                    if (command == "leave" && Room != null && Room.Summary.Id == room.Summary.Id) throw new InvalidOperationException(L.T("房间状态已变化，请刷新后重试。"));
                    Uncertain = false;
                    Log.Info("lobby", "room_sync_confirmed", command + "; source=" + (confirmedByWriteReply ? "write_reply" : "sync") + "; beforeWriteMs=" + beforeWriteMs + "; writeMs=" + (writeCompletedMs - beforeWriteMs) + "; confirmMs=" + (writePerf.ElapsedMilliseconds - writeCompletedMs));
                    // The room is switched to RANK when RANK is preferred and the joiner is the
                    // sole owner of an open, unqueued FUN room with no ready check.
                    if (command == "join" && Snapshot.Remote.PreferredRoomMode == "RANK" && Owner && Room.Summary.Players == 1 && Room.Mode == "FUN" && Room.State == "OPEN" && !Room.Queued && string.IsNullOrEmpty(Room.ReadyCheckId)) {
                        if (roomWriteStarting != null) roomWriteStarting();
                        var current = Room;
                        // expectedVersion comes from the confirmed room, so a concurrent change is
                        // rejected by version.
                        var settings = new Dictionary<string, object> { ["expectedVersion"] = current.Version, ["mode"] = "RANK" };
                        try {
                            var settingsReply = await RoomRequestAsync(current.Number, "settings", settings);
                            Uncertain = true;
                            await ConfirmRoomReplyAsync(current, "settings", settings, settingsReply, null);
                            Uncertain = false;
                        } catch (MatcherRequestException settingsError) {
                            // Settings failures are swallowed, so the join still succeeds;
                            // Uncertain is raised only when the write outcome is unknown.
                            Uncertain |= settingsError.WriteOutcomeUnknown;
                        }
                    }
                }
            }
            catch (MatcherRequestException ex) {
                // These codes mean local state disagreed with the server, so the session is marked
                // uncertain and must re-read it.
                var uncertain = Uncertain
                    || ex.Code == "NOT_IN_ROOM"
                    || ex.Code == "ALREADY_IN_ROOM"
                    || ex.Code == "NOT_OWNER"
                    || ex.Code == "VERSION_CONFLICT"
                    || ex.Code == "ACTIVE_MATCH"
                    || ex.Code == "INVALID_STATE"
                    || ex.Code == "PARTY_CHANGED";
                // For joins, room may already be the refreshed snapshot entry, which has the same
                // Summary.Id.
                NoteFailure(ex, room == null ? null : room.Summary.Id, false);
                Uncertain |= uncertain;
                // Rethrows with the original stack.
                throw;
            }
            finally {
                // Cleared again here because the try block may exit before its own reset.
                startingRoomId = null;
                Busy = false;
            }
        }
    }
}

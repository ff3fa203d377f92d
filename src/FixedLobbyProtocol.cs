/*
 * Turns decoded matcher replies, held as string-keyed dictionaries and object arrays, into lobby
 * model objects, throwing the error built by Invalid on anything out of shape. ParseSnapshot is
 * the main path: it checks the local player, parses rooms and chat, merges them with the previous
 * snapshot unless the reply sets reset, and gathers notices, probes, party, zones, match and
 * status data. A delta reply is accepted only after a previous snapshot with a cursor, the same
 * player and the same zone, so callers must pass each result back as previous. The region, server
 * and player parsers stand alone on the same field readers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SelreRa
{
    /// <summary>
    /// Field readers come in two families: Text, Int, Flag, Array, Object, Id, Choice and Time
    /// throw on a missing or malformed required value, while the Network and Party helpers return
    /// null, an empty string, an empty sequence or default(DateTime) instead, so probe and party
    /// data never fails a whole reply.
    /// </summary>
    public static class FixedLobbyProtocol
    {
        public const int ClientVersion = 101047;

        /// <summary>
        /// Every entry of rooms must be a dictionary, because other values reach ParseRoom as null
        /// and throw, and one bad room rejects the whole list; at most 960 rooms are accepted, the
        /// same limit ValidateRooms enforces after merging.
        /// </summary>
        public static FixedLobbyRoom[] ParseRoomList(MatcherReply reply, string player, string workshopId = Game.WorkshopId, string map = "dota")
        {
            return Array(reply.Data, "rooms", 960)
                .Select(value => ParseRoom(value as IDictionary<string, object>, player, workshopId, map))
                .ToArray();
        }

        /// <summary>
        /// Reads the waiting group first and then the playing group, so the result lists all
        /// waiting rows before all playing rows; each group may hold up to 10000 entries, and every
        /// entry must be a dictionary with a valid playerId.
        /// </summary>
        public static FixedActivePlayer[] ParseActivePlayers(IDictionary<string, object> root)
        {
            List<FixedActivePlayer> rows = new List<FixedActivePlayer>();
            foreach (string group in new[] { "waiting", "playing" })
            {
                foreach (object item in Array(root, group, 10000))
                {
                    IDictionary<string, object> data = item as IDictionary<string, object>;
                    if (data == null) throw Invalid();
                    // PartySize is set only when partySize is boxed as an int and is not negative,
                    // and it is capped at 5, so 7 becomes 5 while -1, a long or a string leaves it
                    // null; RoomNumber is 0 when absent.
                    rows.Add(new FixedActivePlayer
                    {
                        Id = Id(data, "playerId", true),
                        State = Text(data, "state", 32, false),
                        Zone = Text(data, "zone", 160, false),
                        RoomNumber = OptionalInt(data, "roomNumber"),
                        Playing = group == "playing",
                        PartySize = data.TryGetValue("partySize", out object size) && size is int && (int)size >= 0
                            ? Math.Min((int)size, 5)
                            : (int?)null
                    });
                }
            }
            return rows.ToArray();
        }

        /// <summary>
        /// Every returned id must be one of the asked ids and may appear only once across both
        /// groups, since a second HashSet.Remove of the same id returns false and throws. Asked ids
        /// that are absent from the reply are allowed.
        /// </summary>
        internal static FixedActivePlayer[] ParseFriendActivity(IDictionary<string, object> data, string[] asked, bool matchmaking)
        {
            HashSet<string> expected = new HashSet<string>(asked, StringComparer.Ordinal);
            // In matchmaking mode the waiting list may not be longer than the asked list, and each
            // waiting row must carry an integer partySize from 0 to 5; this runs before
            // ParseActivePlayers because that parser turns bad sizes into null instead of failing.
            if (matchmaking)
                foreach (object item in Array(data, "waiting", asked.Length))
                {
                    IDictionary<string, object> row = item as IDictionary<string, object>;
                    if (row == null || !row.TryGetValue("partySize", out object rowSize) ||
                        !(rowSize is int) || (int)rowSize < 0 || (int)rowSize > 5)
                        throw Invalid();
                }
            FixedActivePlayer[] rows = ParseActivePlayers(data);
            foreach (FixedActivePlayer row in rows)
            {
                // Matchmaking replies may only contain waiting players with a known party size;
                // otherwise each player needs a state, and a waiting player also needs a zone.
                if (!expected.Remove(row.Id) ||
                    (matchmaking && (row.Playing || row.PartySize == null)) ||
                    (!matchmaking && (string.IsNullOrEmpty(row.State) ||
                        (!row.Playing && string.IsNullOrEmpty(row.Zone)))))
                    throw Invalid();
            }
            return rows;
        }

        /// <summary>
        /// A region is selectable only when enabled is absent or true, available is present and
        /// true, and its maps list is absent, null or contains the requested map; for example maps
        /// ["other"] with map "dota" still returns the region, with Selectable false.
        /// </summary>
        public static MatcherRegion[] ParseRegions(IDictionary<string, object> root, string map = "dota")
        {
            MatcherRegion[] regions = Array(root, "regions", 128).Select(value =>
            {
                IDictionary<string, object> data = value as IDictionary<string, object>;
                if (data == null) throw Invalid();
                string status = Text(data, "status", 32, false);
                // A null or absent maps entry means no map restriction; when present it must be an
                // array of at most 128 strings, each at most 64 characters, or the reply is
                // rejected.
                object[] maps = data.ContainsKey("maps") && data["maps"] != null ? Array(data, "maps", 128) : null;
                if (maps != null && maps.Any(m => !(m is string) || ((string)m).Length > 64)) throw Invalid();
                return new MatcherRegion
                {
                    Id = Text(data, "id", 64, true),
                    Name = Text(data, "displayName", 128, true),
                    Status = status,
                    Selectable = (!data.ContainsKey("enabled") || Flag(data, "enabled")) &&
                        Flag(data, "available") && (maps == null || maps.Contains(map))
                };
            }).ToArray();
            // Duplicate region ids, compared ordinally, reject the whole list.
            if (regions.Select(r => r.Id).Distinct(StringComparer.Ordinal).Count() != regions.Length)
                throw Invalid();
            return regions;
        }

        /// <summary>
        /// Each server needs a non-blank id, and its other text fields come back empty when absent.
        /// Route holds the probe's routeRevision only when the probe object names the webrtc-udp-v1
        /// protocol, and is empty otherwise, including when probe is missing or not a dictionary.
        /// Server ids must be unique.
        /// </summary>
        public static MatcherServer[] ParseServers(IDictionary<string, object> root)
        {
            MatcherServer[] servers = Array(root, "servers", 256).Select(value =>
            {
                IDictionary<string, object> data = value as IDictionary<string, object>;
                if (data == null) throw Invalid();
                return new MatcherServer
                {
                    Id = Text(data, "id", 160, true),
                    Name = Text(data, "name", 160, false),
                    RegionId = Text(data, "region", 160, false),
                    Status = Text(data, "status", 32, false),
                    PingUrl = Text(data, "pingUrl", 512, false),
                    Route = NetworkString(NetworkObject(data, "probe"), "protocol") == "webrtc-udp-v1"
                        ? NetworkString(NetworkObject(data, "probe"), "routeRevision")
                        : ""
                };
            }).ToArray();
            if (servers.Select(r => r.Id).Distinct(StringComparer.Ordinal).Count() != servers.Length)
                throw Invalid();
            return servers;
        }

        public static FixedLobbySnapshot ParseSnapshot(
            MatcherReply reply,
            string expectedPlayer,
            FixedLobbySnapshot previous = null,
            string workshopId = Game.WorkshopId,
            string map = "dota")
        {
            IDictionary<string, object> root = reply.Data;
            bool reset = Flag(root, "reset");
            // The cursor is required on delta replies and may be empty on reset replies; it is
            // also passed to ParseNotices to derive ids for notices that carry none.
            string cursor = Text(root, "cursor", MatcherClient.MaxSyncCursorLength, !reset);
            IDictionary<string, object> me = Object(root, "me", true);
            string playerId = Id(me, "playerId", true);
            // A different player id throws LOCAL_ACCOUNT_CHANGED with 401 instead of the
            // INVALID_RESPONSE error, keeping an account switch distinguishable from malformed
            // data.
            if (playerId != expectedPlayer) throw new MatcherRequestException("LOCAL_ACCOUNT_CHANGED", 401, false, 0, null);
            string zone = Text(me, "zone", 160, false);
            // A delta reply only makes sense on top of state for the same player and zone: without
            // a previous snapshot, its remote data or its cursor, or when the player or zone
            // differs, the reply is rejected.
            if (!reset && (previous == null || previous.Remote == null || string.IsNullOrEmpty(previous.Cursor) ||
                previous.Remote.PlayerId != playerId || previous.Remote.Zone != zone))
                throw Invalid();

            // The changed rooms are validated on their own before merging, so duplicates within
            // one reply fail even where the merge would replace them.
            FixedLobbyRoom[] changedRooms = ParseRoomList(reply, playerId, workshopId, map);
            ValidateRooms(changedRooms);
            FixedLobbyRoom[] rooms = changedRooms;
            FixedLobbyChat[] chat = ParseChat(root);
            // On reset the reply's rooms and chat replace the old state outright; otherwise
            // MergeRooms keeps unchanged rooms and MergeChat appends only unseen messages.
            if (!reset)
            {
                rooms = MergeRooms(previous.Remote.Rooms, changedRooms);
                chat = MergeChat(previous.Remote.Chat, chat);
            }
            string meRoom = Text(me, "roomId", 128, false);
            string mapChoiceId = Text(me, "map", 64, false);
            string workshop = Text(me, "workshopId", 32, false);
            // Membership is looked up in the merged list. A parsed room's id is never empty, so an
            // empty roomId finds nothing and gives no mismatch, while a roomId naming a room
            // missing from the list yields an empty RoomId and OtherLobby true.
            FixedLobbyRoom membership = rooms.FirstOrDefault(r => r.Summary.Id == meRoom);
            bool lobbyMismatch = meRoom.Length > 0 && membership == null;
            // A room that holds the local player must list that player among its members unless it
            // reports unreported members; otherwise the reply is inconsistent and rejected.
            if (membership != null && membership.UnreportedMembers == 0 &&
                !membership.Members.Any(m => m.IsSelf)) throw Invalid();
            // activeMatch is optional; when present it must carry a non-blank matchId and one of
            // the listed states, and all match fields stay empty strings when it is absent.
            IDictionary<string, object> match = Object(me, "activeMatch", false);
            string matchId = match == null ? "" : Text(match, "matchId", 128, true);
            string matchState = match == null ? "" : Choice(match, "state", new[] {
                "CREATED", "PROVISIONING", "ALLOCATING", "SERVER_STARTING", "SERVER_READY",
                "CONNECTING", "IN_GAME", "FINISHED", "FAILED"
            });
            string matchMap = match == null ? "" : Text(match, "map", 64, false);
            string matchWorkshop = match == null ? "" : Text(match, "workshopId", 32, false);
            IDictionary<string, object> matchmaking = Object(me, "matchmaking", false);
            // Once the matchmaking object exists its enabled flag is required; its state is read
            // only when enabled, and MatchmakingBusy below is true for SEARCHING, READY_CHECK,
            // STARTING and WAITING_SERVER.
            bool matchEnabled = matchmaking != null && Flag(matchmaking, "enabled");
            string matchmakingState = matchEnabled ? Text(matchmaking, "state", 32, false) : "";
            // The status object is required, and its maintenance flag must be a bool.
            IDictionary<string, object> status = Object(root, "status", true);
            LobbyConnectionGuard guard = ParseConnectionGuard(me);
            string versionStatus = Text(me, "versionStatus", 64, false);

            // The player's own probes need an integral revision (requireRevision true) or the list
            // is empty, with up to 64 nodes read; the probe session id and state are empty when
            // absent. Rooms holds only summaries of the merged list, while Remote keeps the full
            // rooms. Announcement versions default to 0. CooldownUntilUtc is parsed only from a
            // non-empty cooldownUntil, and CooldownKnownClear is true only when that key is
            // present as an empty string, so an absent key and an explicit clear stay
            // distinguishable.
            return new FixedLobbySnapshot
            {
                Cursor = cursor,
                Network = ParseNetwork(NetworkObject(me, "network"), 64, true),
                ProbeSessionId = NetworkString(NetworkObject(NetworkObject(me, "network"), "activeSession"), "id"),
                ProbeSessionState = NetworkString(NetworkObject(NetworkObject(me, "network"), "activeSession"), "state"),
                Rooms = rooms.Select(x => x.Summary).ToArray(),
                Notices = ParseNotices(root, cursor),
                Remote = new FixedLobbyData
                {
                    Rooms = rooms,
                    Party = ParseParty(NetworkObject(me, "party"), playerId),
                    MatchmakingEnabled = matchEnabled,
                    MatchmakingBusy = matchmakingState == "SEARCHING" || matchmakingState == "READY_CHECK" ||
                        matchmakingState == "STARTING" || matchmakingState == "WAITING_SERVER",
                    PlayerId = playerId,
                    RoomId = lobbyMismatch ? "" : meRoom,
                    OtherLobby = lobbyMismatch,
                    Zone = zone,
                    Zones = ParseZones(me),
                    PreferredRoomMode = Text(me, "preferredRoomMode", 16, false),
                    AnnouncementVersion = OptionalInt(status, "announcementVersion", int.MaxValue),
                    AnnouncementReadVersion = OptionalInt(status, "announcementReadVersion", int.MaxValue),
                    Chat = chat,
                    Announcement = PlainText(status, "announcement", 4096, false),
                    MaintenanceMessage = PlainText(status, "maintenanceMessage", 4096, false),
                    MatchId = matchId,
                    MatchState = matchState,
                    MatchMap = matchMap,
                    MatchWorkshop = matchWorkshop,
                    ConnectionGuard = guard,
                    MatchConnectionTest = match != null && OptionalFlag(match, "connectionTest"),
                    VersionStatus = versionStatus,
                    Maintenance = Flag(status, "maintenance"),
                    ServerTimeUtc = reply.ServerTimeUtc,
                    CooldownUntilUtc = Text(me, "cooldownUntil", 64, false).Length != 0
                        ? (DateTime?)Time(me, "cooldownUntil") : null,
                    CooldownKnownClear = me.ContainsKey("cooldownUntil") && Equals(me["cooldownUntil"], "")
                }
            };
        }

        /// <summary>
        /// Rooms must number at most 960, have ordinally unique ids and unique zone:number pairs;
        /// two rooms numbered 12 in zones "a" and "b" pass, while two numbered 12 with empty zones
        /// fail.
        /// </summary>
        static void ValidateRooms(FixedLobbyRoom[] rooms)
        {
            if (rooms.Length > 960 ||
                rooms.Select(room => room.Summary.Id).Distinct(StringComparer.Ordinal).Count() != rooms.Length ||
                rooms.Select(room => room.Zone + ":" + room.Number).Distinct(StringComparer.Ordinal).Count() != rooms.Length)
                throw Invalid();
        }

        /// <summary>
        /// Previous rooms keep their positions and new ids are appended; a changed room replaces
        /// its predecessor only when its version is at least as large, so a stale version 4 does
        /// not overwrite a stored version 5 while an equal version does. Rooms are never removed
        /// here. The result is validated again because a new room may collide on zone and number
        /// with an old one.
        /// </summary>
        static FixedLobbyRoom[] MergeRooms(FixedLobbyRoom[] previous, FixedLobbyRoom[] changed)
        {
            // An empty delta returns the previous array itself, not a copy.
            if (changed.Length == 0) return previous;
            Dictionary<string, int> positions = new Dictionary<string, int>(StringComparer.Ordinal);
            List<FixedLobbyRoom> merged = new List<FixedLobbyRoom>(previous);
            for (int i = 0; i < previous.Length; i++) positions.Add(previous[i].Summary.Id, i);
            foreach (FixedLobbyRoom room in changed)
            {
                int position;
                if (!positions.TryGetValue(room.Summary.Id, out position)) merged.Add(room);
                else if (room.Version >= merged[position].Version) merged[position] = room;
            }
            FixedLobbyRoom[] result = merged.ToArray();
            ValidateRooms(result);
            return result;
        }

        /// <summary>
        /// Messages whose id was already seen, in previous or earlier in received, are dropped
        /// because HashSet.Add returns false for them, and at most the newest 100 are kept in
        /// arrival order: 95 stored plus 10 new gives 105, and Skip(5) keeps the last 100.
        /// </summary>
        static FixedLobbyChat[] MergeChat(FixedLobbyChat[] previous, FixedLobbyChat[] received)
        {
            if (received.Length == 0) return previous;
            HashSet<string> known = new HashSet<string>(previous.Select(message => message.Id), StringComparer.Ordinal);
            FixedLobbyChat[] result = previous
                .Concat(received.Where(message => known.Add(message.Id)))
                .ToArray();
            return result.Skip(Math.Max(0, result.Length - 100)).ToArray();
        }

        /// <summary>
        /// The room's map must equal map exactly, and a non-empty workshopId that differs from
        /// workshopId throws WORKSHOP_MISMATCH instead of INVALID_RESPONSE; an empty one is
        /// accepted.
        /// </summary>
        internal static FixedLobbyRoom ParseRoom(
            IDictionary<string, object> data,
            string player,
            string workshopId = Game.WorkshopId,
            string map = "dota")
        {
            if (data == null || Text(data, "map", 64, true) != map) throw Invalid();
            string workshop = Text(data, "workshopId", 32, false);
            if (workshop.Length > 0 && workshop != workshopId)
                throw new MatcherRequestException("WORKSHOP_MISMATCH", 200, false, 0, null);
            // Any mode other than the exact string RANK, including a missing one, is treated as
            // FUN.
            string mode = RoomOptionIs(data, "mode", "RANK") ? "RANK" : "FUN";
            int number = Int(data, "number", 1, 1000000);
            int capacity = Int(data, "capacity", 1, 64);
            // players is the reported head count and caps how many members may be listed; it may
            // exceed the listed members but not be smaller.
            int playerCount = Int(data, "players", 0, capacity);
            string owner = Text(data, "ownerId", 32, false);
            List<FixedRoomMember> members = new List<FixedRoomMember>();
            // half is the Radiant share, rounding up: capacity 10 gives 5 and 5 seats, capacity 9
            // gives 5 Radiant and 4 Dire seats.
            int half = (capacity + 1) / 2;
            bool shuffle = OptionalFlag(data, "partyShuffle");
            // With party shuffle on and a members array present, seats are numbered across the
            // whole room and split at half; otherwise members come from separate radiant and dire
            // arrays, both of which are then required.
            bool unassigned = shuffle && data.ContainsKey("members");
            if (unassigned)
            {
                foreach (IDictionary<string, object> member in Array(data, "members", capacity)
                    .Select(value => value as IDictionary<string, object>))
                {
                    if (member == null) throw Invalid();
                    // With capacity 10, overall slot 3 becomes Radiant slot 3 and overall slot 7
                    // becomes Dire slot 2.
                    int overall = Int(member, "slot", 0, capacity - 1);
                    int team = overall < half ? 0 : 1;
                    int slot = overall < half ? overall : overall - half;
                    members.Add(ParseRoomMember(member, player, owner, team, slot));
                }
            }
            else
            {
                for (int team = 0; team < 2; team++)
                {
                    string expected = team == 0 ? "RADIANT" : "DIRE";
                    int teamSize = team == 0 ? half : capacity / 2;
                    foreach (IDictionary<string, object> member in Array(data, team == 0 ? "radiant" : "dire", capacity)
                        .Select(value => value as IDictionary<string, object>))
                    {
                        // Each row must repeat its own side's team name, and its slot must fit
                        // that side: 0 to half-1 for Radiant, 0 to capacity/2-1 for Dire.
                        if (member == null || Text(member, "team", 32, true) != expected)
                            throw Invalid();
                        members.Add(ParseRoomMember(member, player, owner, team, Int(member, "slot", 0, teamSize - 1)));
                    }
                }
            }
            // Rejects more listed members than the reported count, a player listed twice, or two
            // members in the same team and slot.
            if (members.Count > playerCount ||
                members.Select(m => m.Id).Distinct().Count() != members.Count ||
                members.Select(m => m.Team + ":" + m.Slot).Distinct().Count() != members.Count)
                throw Invalid();
            IDictionary<string, object> region = Object(data, "region", false);
            object readyValue;
            IDictionary<string, object> ready = data.TryGetValue("readyCheck", out readyValue) ? readyValue as IDictionary<string, object> : null;
            string regionId = Text(data, "regionId", 64, false);
            // A region object must carry a name; without the object the region id is shown, and
            // without an id a fixed text is used.
            string regionName = region == null
                ? (regionId.Length == 0 ? "自动地区" : regionId)
                : Text(region, "name", 128, true);
            // The ready check is read only when readyCheck is a dictionary whose state is exactly
            // ACTIVE; its id and deadline are then required.
            bool readyActive = RoomOptionIs(ready, "state", "ACTIVE");
            List<FixedReadyPlayer> readyPlayers = new List<FixedReadyPlayer>();
            if (readyActive)
            {
                object rowsValue;
                object[] rows = ready.TryGetValue("players", out rowsValue) ? rowsValue as object[] : null;
                Dictionary<string, string> readyStates = new Dictionary<string, string>(StringComparer.Ordinal);
                // Non-dictionary rows are skipped and only the first 24 rows are read; a repeated
                // player keeps its first state, and a row's ready field wins, with state used only
                // when ready is absent or empty.
                foreach (IDictionary<string, object> row in (rows ?? new object[0]).OfType<IDictionary<string, object>>().Take(24))
                {
                    string playerId = Id(row, "playerId", true);
                    if (readyStates.ContainsKey(playerId)) continue;
                    string value = Text(row, "ready", 32, false);
                    if (value.Length == 0) value = Text(row, "state", 32, false);
                    readyStates.Add(playerId, value);
                    readyPlayers.Add(new FixedReadyPlayer
                    {
                        Id = playerId, Ready = value == "ACCEPTED",
                        Pending = value == "PENDING", IsSelf = playerId == player
                    });
                }
                // During an active check every member's Ready and ReadyPending are overwritten
                // from the check, so a member missing from it ends with both false whatever its
                // own ready field said.
                foreach (FixedRoomMember member in members)
                {
                    string value;
                    readyStates.TryGetValue(member.Id, out value);
                    member.Ready = value == "ACCEPTED";
                    member.ReadyPending = value == "PENDING";
                }
            }
            ulong version;
            // The version must be an integer or a digit string without sign, spaces or decimals;
            // it decides which copy of a room wins in MergeRooms.
            if (!ulong.TryParse(TextNumber(data, "version"), NumberStyles.None,
                CultureInfo.InvariantCulture, out version))
                throw Invalid();
            FixedRoomMember roomOwner = members.FirstOrDefault(x => x.Owner);
            IDictionary<string, object> network = NetworkObject(data, "network");
            // Per-player probes are read only when the room's network revision is an integral
            // number in range; each member takes the first row naming it and at most one node from
            // it, and rows for unseated players are ignored.
            double? revision = NetworkNumber(network, "revision", 9007199254740991);
            foreach (IDictionary<string, object> row in NetworkRows(
                revision.HasValue && revision.Value % 1 == 0 ? network : null, "players", 24))
            {
                string member = NetworkString(row, "playerId");
                FixedRoomMember target = members.FirstOrDefault(candidate => candidate.Id == member);
                if (target != null && target.Network.Length == 0)
                    target.Network = ParseNetwork(row, 1);
            }
            // roomId is preferred; the required id field is read only when roomId is absent or
            // empty, so every room ends with a non-empty id.
            string roomId = Text(data, "roomId", 128, false);
            if (roomId.Length == 0) roomId = Text(data, "id", 128, true);
            // mapChoices is optional, but when present it must be an array of dictionaries, each
            // with a non-blank name; an entry's id may be empty.
            FixedMapChoice[] mapChoices = data.ContainsKey("mapChoices")
                ? Array(data, "mapChoices", 64).Select(value =>
                {
                    IDictionary<string, object> choice = value as IDictionary<string, object>;
                    if (choice == null) throw Invalid();
                    return new FixedMapChoice { Id = Text(choice, "id", 128, false), Name = Text(choice, "name", 160, true) };
                }).ToArray()
                : new FixedMapChoice[0];
            // StartMode is FULL or CONNECTED when given exactly, else FULL for RANK rooms and
            // empty for FUN rooms. Shuffle is FORCE for RANDOM or FORCE, or for a RANK room unless
            // explicitly NONE, so a RANK room without a shuffle field gives FORCE. Queued is true
            // when queued is exactly true or any queue object exists; a queue without position or
            // since leaves those null. Members are sorted by team, then slot.
            return new FixedLobbyRoom
            {
                Number = number,
                MapChoiceId = Text(data, "mapChoiceId", 128, false),
                MapChoices = mapChoices,
                Password = Text(data, "password", 16, false),
                Version = version,
                State = Choice(data, "state", new[] { "OPEN", "READY_CHECK", "STARTING", "PROVISIONING" }),
                Visibility = RoomOptionIs(data, "visibility", "PRIVATE") ? "PRIVATE" : "PUBLIC",
                MatchId = Text(data, "matchId", 128, false),
                RegionId = regionId,
                TargetServerId = Text(Object(data, "target", false), "serverId", 160, false),
                TargetName = Text(Object(data, "target", false), "name", 160, false),
                TargetAuto = Object(data, "target", false) != null && OptionalFlag(Object(data, "target", false), "auto"),
                ServerId = Text(data, "serverId", 128, false),
                QueuePosition = Object(data, "queue", false) == null || !Object(data, "queue", false).ContainsKey("position")
                    ? (int?)null : Int(Object(data, "queue", false), "position", 0, 100000),
                QueueSinceUtc = Object(data, "queue", false) == null || !Object(data, "queue", false).ContainsKey("since")
                    ? null : Time(Object(data, "queue", false), "since"),
                Zone = Text(data, "zone", 160, false),
                Mode = mode,
                StartMode = RoomOptionIs(data, "startMode", "FULL") ? "FULL" :
                    RoomOptionIs(data, "startMode", "CONNECTED") ? "CONNECTED" :
                    (mode == "RANK" ? "FULL" : ""),
                RankedAvailable = OptionalFlag(data, "rankedAvailable"),
                Shuffle = (RoomOptionIs(data, "shuffle", "RANDOM") || RoomOptionIs(data, "shuffle", "FORCE") ||
                    (mode == "RANK" && !RoomOptionIs(data, "shuffle", "NONE"))) ? "FORCE" : "NONE",
                PartyShuffle = shuffle,
                UnassignedSeats = unassigned,
                Queued = (data.ContainsKey("queued") && Equals(data["queued"], true)) || Object(data, "queue", false) != null,
                MinRating = OptionalInt(data, "minRating"),
                MaxRating = OptionalInt(data, "maxRating"),
                ReadyCheckId = readyActive ? Text(ready, "id", 128, true) : "",
                ReadyDeadlineUtc = readyActive ? Time(ready, "deadline") : (DateTime?)null,
                ReadyPlayers = readyPlayers.ToArray(),
                ReadyAccepted = ReadyCount(ready, "accepted"),
                ReadyTotal = ReadyCount(ready, "total"),
                Summary = new FixedRoomSummary
                {
                    Id = roomId,
                    Number = number,
                    Name = (mode == "FUN" ? "娱乐房" : "积分房") + " #" + number,
                    OwnerName = roomOwner == null ? L.T("空位") : roomOwner.Name,
                    Mode = mode == "FUN" ? "娱乐房" : "积分房",
                    Region = regionName,
                    Capacity = capacity,
                    Players = playerCount
                },
                Members = members.OrderBy(m => m.Team).ThenBy(m => m.Slot).ToArray()
            };
        }

        /// <summary>
        /// Exact ordinal match; false when data is null, the key is missing or the value is not a
        /// string.
        /// </summary>
        static bool RoomOptionIs(IDictionary<string, object> data, string key, string expected)
        {
            object value;
            return data != null && data.TryGetValue(key, out value) &&
                string.Equals(value as string, expected, StringComparison.Ordinal);
        }

        /// <summary>
        /// Accepts integers and strings but throws for missing, null, double and float values, so
        /// 3.0 sent as a double is refused though whole; callers parse the returned text.
        /// </summary>
        static string TextNumber(IDictionary<string, object> data, string key)
        {
            object value;
            if (!data.TryGetValue(key, out value) || value == null || value is double || value is float) throw Invalid();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A blank or missing name falls back to the player id. Rating and ping become null when
        /// absent or out of range, and Ready reflects only the member's own field until an active
        /// ready check overwrites it.
        /// </summary>
        static FixedRoomMember ParseRoomMember(
            IDictionary<string, object> member,
            string player,
            string owner,
            int team,
            int slot)
        {
            string playerId = Id(member, "playerId", true);
            string memberName = Text(member, "name", 128, false);
            return new FixedRoomMember
            {
                Id = playerId,
                Name = string.IsNullOrWhiteSpace(memberName) ? playerId : memberName,
                Team = team,
                Slot = slot,
                Rating = OptionalNumber(member, "rating", int.MaxValue),
                Ping = OptionalNumber(member, "pingMs", 10000),
                Ready = Text(member, "ready", 32, false) == "ACCEPTED",
                IsSelf = playerId == player,
                Owner = playerId == owner
            };
        }

        /// <summary>
        /// Absent means false; a present value that is not a bool still throws through Flag.
        /// </summary>
        static bool OptionalFlag(IDictionary<string, object> data, string key)
        {
            return data.ContainsKey(key) && Flag(data, key);
        }

        /// <summary>
        /// Absent gives 0, so a missing value and an explicit zero look the same; a present value
        /// must lie between 0 and maximum.
        /// </summary>
        static int OptionalInt(IDictionary<string, object> data, string key, int maximum = 100000)
        {
            if (!data.ContainsKey(key)) return 0;
            return Int(data, key, 0, maximum);
        }

        /// <summary>
        /// Never throws: any value whose invariant text parses as an int in 0..maximum is accepted,
        /// so 42.0 as a double gives 42, while 42.5, -1 or a word yields null.
        /// </summary>
        static int? OptionalNumber(IDictionary<string, object> data, string key, int maximum)
        {
            object value;
            int number;
            if (!data.TryGetValue(key, out value) || value == null ||
                !int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ||
                number < 0 || number > maximum) return null;
            return number;
        }

        /// <summary>
        /// Zones are optional; each must be a dictionary with an id of ASCII letters, digits,
        /// underscores or hyphens and a non-blank name, and ids must be unique. A non-dictionary
        /// entry reaches Text as null and fails as a missing required field.
        /// </summary>
        static FixedLobbyZone[] ParseZones(IDictionary<string, object> me)
        {
            if (!me.ContainsKey("zones")) return new FixedLobbyZone[0];
            FixedLobbyZone[] zones = Array(me, "zones", 32).Select(item =>
            {
                IDictionary<string, object> data = item as IDictionary<string, object>;
                string id = Text(data, "id", 160, true);
                if (!Regex.IsMatch(id, @"\A[a-zA-Z0-9_-]+\z")) throw Invalid();
                return new FixedLobbyZone { Id = id, Name = Text(data, "name", 160, true) };
            }).ToArray();
            if (zones.Select(zone => zone.Id).Distinct().Count() != zones.Length)
                throw Invalid();
            return zones;
        }

        /// <summary>
        /// Only numeric boxes count; fractions are floored, values past int.MaxValue are clamped,
        /// and negatives, NaN and infinities give 0, so 3.7 gives 3.
        /// </summary>
        static int ReadyCount(IDictionary<string, object> data, string key)
        {
            object value;
            if (data == null || !data.TryGetValue(key, out value) ||
                !(value is int || value is long || value is double || value is decimal)) return 0;
            double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return double.IsNaN(number) || double.IsInfinity(number) || number < 0
                ? 0 : (int)Math.Min(int.MaxValue, Math.Floor(number));
        }

        /// <summary>
        /// A player id is a digit string of up to 32 characters that parses as a non-zero uint; the
        /// text is returned as sent, so 007 keeps its leading zeros.
        /// </summary>
        static string Id(IDictionary<string, object> data, string key, bool required)
        {
            string value = Text(data, key, 32, required);
            uint parsed;
            if (!uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) ||
                parsed == 0U) throw Invalid();
            return value;
        }

        /// <summary>
        /// The value is required and must match one of options exactly.
        /// </summary>
        static string Choice(IDictionary<string, object> data, string key, string[] options)
        {
            string value = Text(data, key, 64, true);
            if (!options.Contains(value)) throw Invalid();
            return value;
        }

        /// <summary>
        /// Missing and null values are treated alike: empty for optional fields, an error for
        /// required ones. Any control character, including a newline, rejects the value, and a
        /// required value must not be blank.
        /// </summary>
        static string Text(IDictionary<string, object> data, string key, int max, bool required)
        {
            object value;
            if (data == null || !data.TryGetValue(key, out value) || value == null)
            {
                if (required) throw Invalid();
                return "";
            }
            string text = value as string;
            if (text == null || text.Length > max || text.Any(char.IsControl) ||
                (required && string.IsNullOrWhiteSpace(text))) throw Invalid();
            return text;
        }

        /// <summary>
        /// Bounds are inclusive, and NumberStyles.None refuses signs and surrounding spaces, so
        /// "-3" or " 3" fails.
        /// </summary>
        static int Int(IDictionary<string, object> data, string key, int min, int max)
        {
            int value;
            if (!int.TryParse(TextNumber(data, key), NumberStyles.None,
                CultureInfo.InvariantCulture, out value) || value < min || value > max)
                throw Invalid();
            return value;
        }

        /// <summary>
        /// The key must exist and hold a real bool; a missing key throws, which is why optional
        /// flags go through OptionalFlag.
        /// </summary>
        static bool Flag(IDictionary<string, object> data, string key)
        {
            object value;
            if (!data.TryGetValue(key, out value) || !(value is bool)) throw Invalid();
            return (bool)value;
        }

        /// <summary>
        /// Requires an object array no longer than max; element types are left to the caller.
        /// </summary>
        static object[] Array(IDictionary<string, object> data, string key, int max)
        {
            object value;
            object[] result;
            if (!data.TryGetValue(key, out value) || (result = value as object[]) == null ||
                result.Length > max) throw Invalid();
            return result;
        }

        /// <summary>
        /// A missing or null entry gives null unless required; a present value that is not a
        /// dictionary always throws.
        /// </summary>
        static IDictionary<string, object> Object(IDictionary<string, object> data, string key, bool required)
        {
            object value;
            if (!data.TryGetValue(key, out value) || value == null)
            {
                if (required) throw Invalid();
                return null;
            }
            IDictionary<string, object> result = value as IDictionary<string, object>;
            if (result == null) throw Invalid();
            return result;
        }

        /// <summary>
        /// The text is a required field, read as UTC when it has no offset and converted to UTC
        /// otherwise; the nullable result is always filled when no exception is thrown.
        /// </summary>
        static DateTime? Time(IDictionary<string, object> data, string key)
        {
            DateTime value;
            if (!DateTime.TryParse(Text(data, key, 64, true), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value)) throw Invalid();
            return value;
        }
        /// <summary>
        /// Builds but does not throw the INVALID_RESPONSE error, so callers write throw Invalid().
        /// </summary>
        static MatcherRequestException Invalid()
        {
            return new MatcherRequestException("INVALID_RESPONSE", 200, false, 0, null);
        }

        /// <summary>
        /// Converts probe rows into nodes without throwing. With requireRevision the list is empty
        /// unless revision is an integral number. A row needs a non-empty serverId and a known
        /// status, and only the first accepted row per server is kept.
        /// </summary>
        public static FixedNetworkNode[] ParseNetwork(
            IDictionary<string, object> data, int max, bool requireRevision = false)
        {
            List<FixedNetworkNode> nodes = new List<FixedNetworkNode>();
            double? revision = NetworkNumber(data, "revision", 9007199254740991);
            if (requireRevision && (!revision.HasValue || revision.Value % 1 != 0)) return nodes.ToArray();
            foreach (IDictionary<string, object> row in NetworkRows(data, "nodes", max))
            {
                string server = NetworkString(row, "serverId");
                string route = NetworkString(row, "routeRevision");
                string status = NetworkString(row, "status");
                if (server.Length != 0 && !nodes.Any(n => n.ServerId == server) &&
                    new[] { "OK", "CONNECT_TIMEOUT", "SIGNALING_ERROR", "TRANSPORT_MISMATCH",
                        "CLIENT_PAUSED", "NODE_UNAVAILABLE", "CANCELLED", "UNKNOWN", "UNSUPPORTED" }.Contains(status))
                {
                    double? sent = NetworkNumber(row, "sent", 100);
                    double? received = NetworkNumber(row, "received", 100);
                    double? lossPct = NetworkNumber(row, "lossPct", 100);
                    double? rttP50 = NetworkNumber(row, "rttP50Ms", 2000);
                    double? rttP95 = NetworkNumber(row, "rttP95Ms", 2000);
                    DateTime completed = NetworkTime(row, "completedAt");
                    DateTime expires = NetworkTime(row, "expiresAt");
                    // An OK result is skipped unless it is a complete UDP measurement: exactly 100
                    // sent, a whole received count no larger than sent, a completion time with a
                    // later expiry, a loss percentage within 0.02 of 100 minus received, and both
                    // percentiles with p95 not below p50 when anything arrived. With 97 received,
                    // lossPct must lie between 2.98 and 3.02. A skipped row leaves room for a
                    // later row for the same server.
                    if (status == "OK" &&
                        (NetworkString(row, "source") != "udp-webrtc" || route.Length == 0 ||
                        sent != 100 || !sent.HasValue || !received.HasValue || received.Value % 1 != 0 ||
                        received > sent || completed == default(DateTime) || expires <= completed ||
                        !lossPct.HasValue || Math.Abs(lossPct.Value - 100 * (100 - received.Value) / 100) > .02 ||
                        (received > 0 && (!rttP50.HasValue || !rttP95.HasValue || rttP95 < rttP50))))
                        continue;
                    // Rtt is the median only for OK results that received packets, and Received is
                    // kept only when whole; other statuses keep their status with no round trip.
                    nodes.Add(new FixedNetworkNode
                    {
                        ServerId = server, Route = route, Status = status,
                        Rtt = status == "OK" && received > 0 ? rttP50 : null,
                        Received = received.HasValue && received.Value % 1 == 0 ? (int?)received.Value : null,
                        Checked = NetworkString(row, "verification") == "CHECKED",
                        Completed = completed, Expires = expires
                    });
                }
            }
            return nodes.ToArray();
        }

        /// <summary>
        /// Up to 100 messages, each with a unique non-blank id, a valid player id, a name, a
        /// non-blank text that may hold line breaks and tabs, and a required time.
        /// </summary>
        static FixedLobbyChat[] ParseChat(IDictionary<string, object> root)
        {
            FixedLobbyChat[] chat = Array(root, "chat", 100).Select(value =>
            {
                IDictionary<string, object> data = value as IDictionary<string, object>;
                if (data == null) throw Invalid();
                return new FixedLobbyChat
                {
                    Id = Text(data, "id", 128, true),
                    PlayerId = Id(data, "playerId", true),
                    Name = Text(data, "name", 128, true),
                    Text = PlainText(data, "text", 400, true),
                    Badge = PlainText(data, "badge", 32, false),
                    BadgeColor = Text(data, "badgeColor", 16, false),
                    CreatedUtc = Time(data, "at").Value
                };
            }).ToArray();
            if (chat.Select(r => r.Id).Distinct(StringComparer.Ordinal).Count() != chat.Length)
                throw Invalid();
            return chat;
        }

        /// <summary>
        /// Unknown notice types are skipped without error. Each known type gets a fixed title and
        /// each reason a fixed body, with a general body for absent or unknown reasons.
        /// </summary>
        static FixedLobbyNotice[] ParseNotices(IDictionary<string, object> root, string cursor)
        {
            List<FixedLobbyNotice> result = new List<FixedLobbyNotice>();
            foreach (object value in Array(root, "notices", 64))
            {
                IDictionary<string, object> data = value as IDictionary<string, object>;
                if (data == null) throw Invalid();
                string type = Text(data, "type", 64, true);
                string title;
                switch (type)
                {
                    case "ready_check_failed": title = "准备确认未通过"; break;
                    case "removed": title = "你已离开房间"; break;
                    case "owner_changed": title = "房主已变更"; break;
                    case "kicked": title = "你已被房主移出房间"; break;
                    case "queue_cancelled": title = "房间排队已取消"; break;
                    case "match_starting": title = "对局正在启动"; break;
                    case "match_ready": title = "对局服务器已就绪"; break;
                    case "match_failed": title = "对局启动失败"; break;
                    case "party_split_impossible": title = "当前组队组合无法分成两个五人阵营"; break;
                    default: continue;
                }
                IDictionary<string, object> extra = Object(data, "data", false);
                string reason = extra == null ? "" : Text(extra, "reason", 64, false);
                string body;
                switch (reason)
                {
                    case "presence_timeout": body = "在线状态已超时，请刷新大厅。"; break;
                    case "idle": body = "因长时间未操作，你已离开房间。"; break;
                    case "declined": body = "你已拒绝准备确认，请稍后再加入房间。"; break;
                    case "player_left": body = "有玩家离开，房间已退出排队。"; break;
                    case "admin":
                    case "matcher": body = "平台已调整当前房间状态，请查看最新大厅。"; break;
                    default: body = "请查看大厅中的最新房间与对局状态。"; break;
                }

                // A notice without an id gets one from a SHA-256 of cursor, type, reason and time,
                // written as 64 uppercase hex digits after the matcher- prefix, so the same notice
                // under the same cursor always gets the same id. Notices whose id is already in
                // the result are dropped.
                string id = Text(data, "id", 128, false);
                if (id.Length == 0)
                {
                    string key = cursor + "|" + type + "|" + reason + "|" + Text(data, "at", 64, false);
                    using (SHA256 sha256 = SHA256.Create())
                        id = "matcher-" + BitConverter.ToString(
                            sha256.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", "");
                }
                if (!result.Any(n => n.Id == id))
                    result.Add(new FixedLobbyNotice
                    {
                        Id = id, Type = type, Reason = reason, Title = title, Body = body
                    });
            }
            return result.ToArray();
        }

        /// <summary>
        /// Like Text, but newline, carriage return and tab are allowed for multi-line messages.
        /// </summary>
        static string PlainText(IDictionary<string, object> data, string key, int max, bool required)
        {
            object value;
            if (!data.TryGetValue(key, out value) || value == null)
            {
                if (required) throw Invalid();
                return "";
            }
            string text = value as string;
            if (text == null || text.Length > max ||
                text.Any(c => char.IsControl(c) && c != '\n' && c != '\r' && c != '\t') ||
                (required && string.IsNullOrWhiteSpace(text))) throw Invalid();
            return text;
        }

        /// <summary>
        /// Returns null when no guard is present or its threshold is absent or 0. missed and
        /// threshold must be integer-typed when present, so 2.0 as a double throws, and they must
        /// also fit in an int through OptionalInt; policy is required.
        /// </summary>
        internal static LobbyConnectionGuard ParseConnectionGuard(IDictionary<string, object> me)
        {
            IDictionary<string, object> guard = Object(me, "connectionGuard", false);
            if (guard == null) return null;
            foreach (string numeric in new[] { "missed", "threshold" })
                if (guard.TryGetValue(numeric, out object value) && !(value is int || value is long || value is decimal))
                    throw Invalid();
            int threshold = OptionalInt(guard, "threshold", int.MaxValue);
            if (threshold == 0) return null;

            return new LobbyConnectionGuard
            {
                Missed = OptionalInt(guard, "missed", int.MaxValue),
                Threshold = threshold,
                Policy = Choice(guard, "policy", new[] { "WARN", "MATCHMAKING", "ALL_ROOMS" }),
                TestState = Text(guard, "testState", 32, false)
            };
        }

        /// <summary>
        /// The reply needs a non-blank matchId and a state before FINISHED or FAILED, and the ids .
        /// and .. are refused.
        /// </summary>
        internal static string ConnectionTestIdentity(MatcherReply reply)
        {
            string matchId = Text(reply.Data, "matchId", 128, true);
            Choice(reply.Data, "state", new[] {
                "CREATED", "PROVISIONING", "ALLOCATING", "SERVER_STARTING",
                "SERVER_READY", "CONNECTING", "IN_GAME"
            });
            if (matchId == "." || matchId == "..") throw Invalid();
            return matchId;
        }

        /// <summary>
        /// Accepts up to 10 digits with no leading zero that parse as a uint and returns empty
        /// otherwise; 4294967296 has 10 digits but overflows, so it yields empty.
        /// </summary>
        internal static string PartyPlayerId(string value)
        {
            uint parsed;
            return !string.IsNullOrEmpty(value) && value.Length <= 10 && value[0] != '0' &&
                uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed)
                ? value : "";
        }
        static readonly DateTime PartyUnixStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Reads whole Unix milliseconds between the two bounds and converts them to a UTC
        /// DateTime; anything else gives null.
        /// </summary>
        static DateTime? PartyTime(IDictionary<string, object> row, string key)
        {
            double? milliseconds = NetworkNumber(row, key, 4102444799999L);
            return milliseconds.HasValue && milliseconds.Value >= 1600000000000L &&
                milliseconds.Value % 1 == 0 ? PartyUnixStart.AddMilliseconds(milliseconds.Value) : (DateTime?)null;
        }

        /// <summary>
        /// Returns null unless the id has 7 to 64 ASCII letters, digits, underscores or hyphens,
        /// the player id is valid and an expiry is present. Invitations name the sender through
        /// fromPlayerId and fromName, applications through playerId and name.
        /// </summary>
        static FixedPartyOffer PartyOffer(IDictionary<string, object> row, bool invitation)
        {
            string id = NetworkString(row, "id");
            string player = PartyPlayerId(NetworkString(row, invitation ? "fromPlayerId" : "playerId"));
            DateTime? expires = PartyTime(row, "expiresAt");
            return id.Length < 7 || id.Length > 64 ||
                !id.All(ch => ch >= '0' && ch <= '9' || ch >= 'A' && ch <= 'Z' ||
                ch >= 'a' && ch <= 'z' || ch == '_' || ch == '-') ||
                player.Length == 0 || !expires.HasValue ? null : new FixedPartyOffer
                {
                    Id = id,
                    PlayerId = player,
                    Name = PartyName(row, invitation ? "fromName" : "name"),
                    ExpiresUtc = expires.Value
                };
        }

        /// <summary>
        /// A missing, overlong or control-character name becomes empty instead of failing.
        /// </summary>
        static string PartyName(IDictionary<string, object> row, string key)
        {
            object value;
            string text = row.TryGetValue(key, out value) ? value as string : null;
            return text == null || text.Length > 128 || text.Any(char.IsControl) ? "" : text;
        }

        /// <summary>
        /// Returns null unless enabled is exactly true. An empty id means no current party: leader
        /// and members stay blank while invitation and applications are still read. With an id,
        /// members must be 1 to 5 dictionary rows with valid, distinct ids including both the
        /// leader and player, or the whole party is null.
        /// </summary>
        internal static FixedParty ParseParty(IDictionary<string, object> view, string player)
        {
            object enabled;
            if (view == null || !view.TryGetValue("enabled", out enabled) || !Equals(enabled, true))
                return null;
            string id = NetworkString(view, "id");
            string leader = PartyPlayerId(NetworkString(view, "leaderId"));
            object membersValue;
            object[] rawMembers = view.TryGetValue("members", out membersValue)
                ? membersValue as object[] : null;
            if (id.Length > 0 && (rawMembers == null || rawMembers.Length == 0 || rawMembers.Length > 5))
                return null;
            FixedPartyMember[] members = NetworkRows(view, "members", 5).Select(row =>
            {
                object present;
                return new FixedPartyMember
                {
                    Id = PartyPlayerId(NetworkString(row, "playerId")),
                    Name = PartyName(row, "name"),
                    Online = row.TryGetValue("online", out present) && Equals(present, true)
                };
            }).ToArray();
            // members can be shorter than rawMembers because NetworkRows drops rows that are not
            // dictionaries, and that mismatch rejects the party.
            if (id.Length > 64 || (id.Length > 0 &&
                (members.Length != rawMembers.Length ||
                members.Any(m => m.Id.Length == 0) ||
                members.Select(m => m.Id).Distinct().Count() != members.Length ||
                !members.Any(m => m.Id == leader) || !members.Any(m => m.Id == player))))
                return null;

            double? blockMinutes = NetworkNumber(view, "inviteBlockMinutes", 1440);
            // Applications keep the first valid offer per player among up to 20 rows;
            // InviteBlockMinutes is a whole number up to 1440, or 0.
            return new FixedParty
            {
                Id = id,
                LeaderId = id.Length == 0 ? "" : leader,
                LobbyKey = NetworkString(view, "lobbyKey"),
                Members = id.Length == 0 ? new FixedPartyMember[0] : members,
                Invitation = PartyOffer(NetworkObject(view, "invitation"), true),
                Applications = NetworkRows(view, "applications", 20)
                    .Select(row => PartyOffer(row, false)).Where(row => row != null)
                    .GroupBy(row => row.PlayerId).Select(group => group.First()).ToArray(),
                InviteAvailableUtc = PartyTime(view, "inviteAvailableAt"),
                InviteBlockMinutes = blockMinutes.HasValue && blockMinutes.Value % 1 == 0
                    ? (int)blockMinutes.Value : 0
            };
        }

        /// <summary>
        /// Null when data is null, the key is absent or the value is not a dictionary.
        /// </summary>
        static IDictionary<string, object> NetworkObject(IDictionary<string, object> data, string key)
        {
            object value;
            return data != null && data.TryGetValue(key, out value)
                ? value as IDictionary<string, object> : null;
        }

        /// <summary>
        /// Returns the string only when it is at most 160 characters with no whitespace or control
        /// characters, else empty, so a value containing a space reads as missing.
        /// </summary>
        static string NetworkString(IDictionary<string, object> data, string key)
        {
            object value;
            string text = data != null && data.TryGetValue(key, out value) ? value as string : null;
            return text != null && text.Length <= 160 && !text.Any(char.IsWhiteSpace) && !text.Any(char.IsControl)
                ? text : "";
        }

        /// <summary>
        /// Take runs before OfType, so non-dictionary entries still count toward max; a missing or
        /// non-array value gives an empty sequence.
        /// </summary>
        static IEnumerable<IDictionary<string, object>> NetworkRows(IDictionary<string, object> data, string key, int max)
        {
            object value;
            return (data != null && data.TryGetValue(key, out value) ? value as object[] : null)
                ?.Take(max).OfType<IDictionary<string, object>>()
                ?? Enumerable.Empty<IDictionary<string, object>>();
        }

        /// <summary>
        /// Accepts finite int, long, double and decimal boxes between 0 and max, else null;
        /// fractions are kept, so callers test % 1 where they need whole numbers.
        /// </summary>
        static double? NetworkNumber(IDictionary<string, object> data, string key, double max)
        {
            object value;
            double result;
            return data != null && data.TryGetValue(key, out value) &&
                (value is int || value is long || value is double || value is decimal) &&
                !double.IsNaN(result = Convert.ToDouble(value, CultureInfo.InvariantCulture)) &&
                !double.IsInfinity(result) && result >= 0 && result <= max
                ? result : (double?)null;
        }

        /// <summary>
        /// Only an ISO-style timestamp with seconds and an explicit Z or offset is parsed; anything
        /// else, or a year before 1970, gives default(DateTime), which ParseNetwork treats as a
        /// missing completion time.
        /// </summary>
        static DateTime NetworkTime(IDictionary<string, object> data, string key)
        {
            string value = NetworkString(data, key);
            DateTime result;
            return Regex.IsMatch(value, @"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(?:\.\d+)?(?:Z|[+-]\d\d:\d\d)$") &&
                DateTime.TryParse(value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result) &&
                result.Year >= 1970 ? result : default(DateTime);
        }
    }
}

/*
 * Stand-in for the lobby matcher (the launcher's MatcherClient), on 127.0.0.1 only: sign-in, the
 * region and server catalog, the sync snapshot (rooms, me, party, chat, notices), room commands,
 * quick match, ready checks, chat, party actions, matches with their connection details, and
 * abandon. Rooms, seats, ready checks, parties and matches are kept in memory and changed only by
 * the requests of the players signed in to it. Each map the client asks for ("dota", "wtf") has its
 * own eight rooms. A ready check opens when the owner starts a room holding two or more players;
 * when everyone accepts, a match is made whose game server is this machine (127.0.0.1:27015).
 * Each abandoned match counts as missed for that player; from the threshold that the setting
 * SELRERA_LOBBY_MISSED_THRESHOLD names (3 without it, 0 for none) the player is warned and may run
 * a connection test match, which fails when abandoned. A player in no party is shown a party with
 * no id whose only member is that player. The owner's cancel-queue during a ready check ends it as
 * a declined one does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

namespace SelreRa.Stubs
{
    public sealed class LobbyMatcherServer : LoopbackServer
    {
        const string Zone = "main", Workshop = "3013669896";
        sealed class Player { public string Id, Name, Room = "", Party = "", Match = "", TestState = ""; public int Missed; public Offer Invitation; public List<string> Notices = new List<string>(); public int AnnouncementRead; }
        sealed class Offer { public string Id, From; public long Expires; }
        sealed class Room { public int Number, Version = 1; public string Map, Owner = "", Mode = "FUN", Visibility = "PUBLIC", Password = "", State = "OPEN", ReadyId = "", ServerId = ""; public bool Queued; public DateTime QueuedAt, Deadline; public string[] Seats = new string[10]; public Dictionary<string, bool> Ready = new Dictionary<string, bool>(); }
        sealed class Party { public string Id, Leader; public List<string> Members = new List<string>(); public List<Offer> Applications = new List<Offer>(); }
        sealed class Match { public string Id, Password, Map; public bool Test; public List<string> Players = new List<string>(); }
        sealed class Failure : Exception { public readonly int Status; public readonly string Code; public Failure(int status, string code) : base(code) { Status = status; Code = code; } }

        readonly object gate = new object();
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        readonly Dictionary<string, Player> players = new Dictionary<string, Player>();
        readonly List<Room> rooms = new[] { "dota", "wtf" }.SelectMany(map => Enumerable.Range(1, 8).Select(n => new Room { Number = n, Map = map })).ToList();
        readonly Dictionary<string, Party> parties = new Dictionary<string, Party>();
        readonly Dictionary<string, Match> matches = new Dictionary<string, Match>();
        readonly List<Dictionary<string, object>> chat = new List<Dictionary<string, object>>();
        int serial, cursor;
        public string Announcement = "欢迎来到大厅";
        public int AnnouncementVersion = 1;
        public int MissedThreshold = int.TryParse(Environment.GetEnvironmentVariable("SELRERA_LOBBY_MISSED_THRESHOLD"), out int threshold) ? threshold : 3;

        protected override void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            if (path[0] == "ping") { Reply(context, 204, null); return; }
            try
            {
                var body = request.HttpMethod == "POST" ? ReadJson(request) : new Dictionary<string, object>();
                object result;
                lock (gate)
                {
                    Expire();
                    if (request.HttpMethod == "GET" && string.Join("/", path) == "v1/lobby/sync") Await(request);
                    if (request.HttpMethod == "POST" && string.Join("/", path) == "v1/session") result = SignIn(body);
                    else result = Serve(request.HttpMethod, path, body, Caller(request), request.QueryString["map"]);
                    if (request.HttpMethod == "POST") { cursor++; System.Threading.Monitor.PulseAll(gate); }
                }
                Reply(context, 200, result);
            }
            catch (Failure failure)
            {
                Reply(context, failure.Status, new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "code", failure.Code }, { "message", failure.Code } } } });
            }
        }

        /// <summary>A sync that names the current cursor waits up to its wait seconds for a change.</summary>
        void Await(HttpListenerRequest request)
        {
            int.TryParse(request.QueryString["wait"], out int wait);
            var until = DateTime.UtcNow.AddSeconds(Math.Min(20, Math.Max(0, wait)));
            while (request.QueryString["cursor"] == "c" + cursor && DateTime.UtcNow < until) System.Threading.Monitor.Wait(gate, until - DateTime.UtcNow);
        }

        /// <summary>A ready check past its deadline fails and its room leaves the queue.</summary>
        void Expire()
        {
            foreach (var room in rooms.Where(r => r.State == "READY_CHECK" && r.Deadline < DateTime.UtcNow))
            {
                Fail(room); room.Version++; cursor++;
            }
        }

        /// <summary>A failed ready check: its players are told, and the room is open again, out of the queue.</summary>
        void Fail(Room room)
        {
            foreach (string id in room.Ready.Keys) players[id].Notices.Add("ready_check_failed");
            room.State = "OPEN"; room.Queued = false; room.ReadyId = "";
        }

        object SignIn(Dictionary<string, object> body)
        {
            string id = Text(body, "steamAccountId");
            if (!uint.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out uint account) || account == 0) throw new Failure(400, "INVALID_REQUEST");
            if (!players.TryGetValue(id, out Player player)) players[id] = player = new Player { Id = id };
            player.Name = Text(body, "personaName");
            string token = "token-" + Guid.NewGuid().ToString("N");
            tokens[token] = id;
            return new Dictionary<string, object> { { "token", token }, { "playerId", id }, { "name", player.Name }, { "expiresAt", DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) } };
        }

        Player Caller(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !tokens.TryGetValue(header.Substring(7), out string id)) throw new Failure(401, "UNAUTHENTICATED");
            return players[id];
        }

        object Serve(string method, string[] path, Dictionary<string, object> body, Player me, string map)
        {
            string route = method + " " + string.Join("/", path.Take(3));
            switch (route)
            {
                case "GET v1/regions": return new Dictionary<string, object> { { "regions", new object[] { new Dictionary<string, object> { { "id", "local" }, { "displayName", "本机" }, { "status", "ONLINE" }, { "available", true } } } } };
                case "GET v1/servers": return new Dictionary<string, object> { { "servers", new object[] { new Dictionary<string, object> { { "id", "local-1" }, { "name", "本机 1" }, { "region", "local" }, { "status", "ONLINE" }, { "pingUrl", BaseAddress + "ping" } } } } };
                case "POST v1/lobby/pings": case "POST v1/lobby/network-probe-sessions": return new Dictionary<string, object>();
                case "GET v1/active-players": return Active(null);
                case "POST v1/active-players/friends": case "POST v1/lobby/matchmaking": return Active(((object[])body["playerIds"]).Cast<string>());
                case "POST v1/lobby/announcement": me.AnnouncementRead = Math.Max(me.AnnouncementRead, Convert.ToInt32(body["version"])); return new Dictionary<string, object>();
                case "POST v1/lobby/chat": return Chat(me, Text(body, "text"));
                case "GET v1/lobby/rooms": return new Dictionary<string, object> { { "rooms", rooms.Where(r => r.Map == map).Select(RoomJson).ToArray() } };
                case "GET v1/lobby/sync": return Snapshot(me, map);
                case "GET v1/players/me": return new Dictionary<string, object> { { "playerId", me.Id }, { "activeMatch", ActiveMatch(me) } };
                case "POST v1/lobby/connection-test":
                    if (MissedThreshold <= 0 || me.Missed < MissedThreshold || me.Match != "") throw new Failure(409, "INVALID_STATE");
                    var test = NewMatch(new[] { me.Id }, true, map); me.TestState = "SERVER_READY"; return new Dictionary<string, object> { { "matchId", test.Id }, { "state", "SERVER_READY" } };
                case "POST v1/lobby/quick-match":
                    var open = rooms.FirstOrDefault(r => r.Map == map && r.State == "OPEN" && r.Visibility == "PUBLIC" && r.Seats.Any(s => s == null)) ?? throw new Failure(409, "NO_ROOM");
                    Join(me, open);
                    return new Dictionary<string, object> { { "status", "joined" }, { "room", RoomJson(open) } };
                case "POST v1/lobby/rooms": return RoomCommand(me, Find(path, map), path.Length > 4 ? path[4] : "", body);
                case "POST v1/lobby/party": return PartyAction(me, path.Length > 3 ? path[3] : "", body);
            }
            if (path.Length >= 3 && path[0] == "v1" && path[1] == "matches")
            {
                if (!matches.TryGetValue(path[2], out Match match) || !match.Players.Contains(me.Id)) throw new Failure(404, "MATCH_NOT_FOUND");
                string action = path.Length > 3 ? path[3] : "";
                if (method == "GET" && action == "") return MatchJson(match);
                if (method == "GET" && action == "connection") return new Dictionary<string, object> { { "matchId", match.Id }, { "checkedAt", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) }, { "hasActiveMatch", me.Match == match.Id }, { "matchState", "SERVER_READY" }, { "gameState", "" }, { "connected", false }, { "connectionState", me.Match == match.Id ? "NOT_JOINED" : "ABANDONED" }, { "known", true } };
                if (method == "POST" && action == "connection-observation") return new Dictionary<string, object>();
                if (method == "POST" && action == "abandon") { if (me.Match == match.Id) { me.Match = ""; if (match.Test) me.TestState = "FAILED"; else me.Missed++; } return new Dictionary<string, object>(); }
            }
            throw new Failure(404, "NOT_FOUND");
        }

        Room Find(string[] path, string map)
        {
            int number;
            return path.Length > 3 && int.TryParse(path[3], out number) ? rooms.FirstOrDefault(r => r.Map == map && r.Number == number) ?? throw new Failure(404, "ROOM_NOT_FOUND") : throw new Failure(404, "ROOM_NOT_FOUND");
        }

        object RoomCommand(Player me, Room room, string command, Dictionary<string, object> body)
        {
            bool inside = me.Room == Id(room);
            if (command != "join" && !inside) throw new Failure(409, "NOT_IN_ROOM");
            if ((command == "settings" || command == "start" || command == "cancel-queue" || command == "kick") && room.Owner != me.Id) throw new Failure(403, "NOT_OWNER");
            switch (command)
            {
                case "join":
                    if (inside) throw new Failure(409, "ALREADY_IN_ROOM");
                    if (me.Match != "") throw new Failure(409, "ACTIVE_MATCH");
                    if (room.State != "OPEN") throw new Failure(409, "INVALID_STATE");
                    if (room.Visibility == "PRIVATE" && Text(body, "password") != room.Password) throw new Failure(403, "WRONG_PASSWORD");
                    if (me.Room != "") Leave(me, rooms.First(r => Id(r) == me.Room));
                    Join(me, room);
                    break;
                case "leave": Leave(me, room); break;
                case "settings":
                    if (room.State != "OPEN" || room.Queued) throw new Failure(409, "INVALID_STATE");
                    if (!body.TryGetValue("expectedVersion", out object expected) || Convert.ToInt32(expected) != room.Version) throw new Failure(409, "VERSION_CONFLICT");
                    if (body.ContainsKey("mode")) room.Mode = Text(body, "mode") == "RANK" ? "RANK" : "FUN";
                    if (body.ContainsKey("visibility")) room.Visibility = Text(body, "visibility") == "PRIVATE" ? "PRIVATE" : "PUBLIC";
                    if (body.ContainsKey("password")) room.Password = Text(body, "password");
                    if (body.ContainsKey("serverId")) room.ServerId = Text(body, "serverId");
                    if (room.Visibility == "PRIVATE" && (room.Password.Length != 4 || !room.Password.All(char.IsDigit))) throw new Failure(400, "INVALID_PASSWORD");
                    if (room.Visibility == "PUBLIC") room.Password = "";
                    break;
                case "start":
                    if (room.State != "OPEN" || room.Queued) throw new Failure(409, "INVALID_STATE");
                    room.Queued = true; room.QueuedAt = DateTime.UtcNow;
                    if (room.Seats.Count(s => s != null) >= 2)
                    {
                        room.State = "READY_CHECK"; room.ReadyId = "rc-" + (++serial); room.Deadline = DateTime.UtcNow.AddSeconds(30);
                        room.Ready = room.Seats.Where(s => s != null).ToDictionary(s => s, s => false);
                    }
                    break;
                case "cancel-queue":
                    if (room.State == "READY_CHECK") { Fail(room); break; }
                    if (room.State != "OPEN" || !room.Queued) throw new Failure(409, "INVALID_STATE");
                    room.Queued = false;
                    break;
                case "kick":
                    string kicked = Text(body, "playerId");
                    if (kicked == me.Id || !room.Seats.Contains(kicked)) throw new Failure(409, "INVALID_STATE");
                    Leave(players[kicked], room); players[kicked].Notices.Add("kicked");
                    break;
                case "move":
                    int team = Text(body, "team") == "DIRE" ? 1 : 0, slot = Convert.ToInt32(body["slot"]);
                    if (room.State != "OPEN" || slot < 0 || slot > 4 || room.Seats[team * 5 + slot] != null) throw new Failure(409, "INVALID_STATE");
                    room.Seats[Array.IndexOf(room.Seats, me.Id)] = null; room.Seats[team * 5 + slot] = me.Id;
                    break;
                case "ready":
                    if (room.State != "READY_CHECK" || Text(body, "readyCheckId") != room.ReadyId || !room.Ready.ContainsKey(me.Id)) throw new Failure(409, "INVALID_STATE");
                    if (!(body.TryGetValue("accept", out object accept) && Equals(accept, true))) { Fail(room); break; }
                    room.Ready[me.Id] = true;
                    if (room.Ready.Values.All(v => v))
                    {
                        NewMatch(room.Ready.Keys, false, room.Map);
                        foreach (string id in room.Ready.Keys) { players[id].Room = ""; players[id].Notices.Add("match_ready"); }
                        room.Seats = new string[10]; room.Owner = ""; room.State = "OPEN"; room.Queued = false; room.ReadyId = ""; room.Visibility = "PUBLIC"; room.Password = "";
                    }
                    break;
                default: throw new Failure(404, "NOT_FOUND");
            }
            room.Version++;
            return new Dictionary<string, object> { { "room", RoomJson(room) } };
        }

        void Join(Player me, Room room)
        {
            int seat = Array.IndexOf(room.Seats, null);
            if (seat < 0) throw new Failure(409, "ROOM_FULL");
            room.Seats[seat] = me.Id; me.Room = Id(room);
            if (room.Owner == "") room.Owner = me.Id;
            room.Version++;
        }

        void Leave(Player me, Room room)
        {
            if (room.State != "OPEN") throw new Failure(409, "INVALID_STATE");
            room.Seats[Array.IndexOf(room.Seats, me.Id)] = null; me.Room = "";
            if (room.Owner == me.Id) room.Owner = room.Seats.FirstOrDefault(s => s != null) ?? "";
            if (room.Owner == "") { room.Visibility = "PUBLIC"; room.Password = ""; room.Mode = "FUN"; }
            room.Queued = false;
            room.Version++;
        }

        Match NewMatch(IEnumerable<string> ids, bool test, string map)
        {
            var match = new Match { Id = "match-" + (++serial), Password = "pw" + serial, Test = test, Map = map, Players = ids.ToList() };
            matches[match.Id] = match;
            foreach (string id in match.Players) players[id].Match = match.Id;
            return match;
        }

        object Chat(Player me, string text)
        {
            if (text.Trim().Length == 0 || text.Count(c => !char.IsLowSurrogate(c)) > 100 || text.Any(char.IsControl)) throw new Failure(400, "INVALID_CHAT");
            chat.Add(new Dictionary<string, object> { { "id", "chat-" + (++serial) }, { "playerId", me.Id }, { "name", me.Name }, { "text", text }, { "at", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) } });
            if (chat.Count > 100) chat.RemoveAt(0);
            return new Dictionary<string, object>();
        }

        object PartyAction(Player me, string action, Dictionary<string, object> body)
        {
            string target = Text(body, "playerId"), offer = Text(body, "invitationId");
            parties.TryGetValue(me.Party, out Party party);
            bool leader = party != null && party.Leader == me.Id;
            switch (action)
            {
                case "invite":
                    if (!players.TryGetValue(target, out Player invitee) || invitee.Party != "" || (party != null && (!leader || party.Members.Count >= 5))) throw new Failure(409, "PARTY_INVITE_REJECTED");
                    invitee.Invitation = new Offer { Id = "invite-" + (++serial), From = me.Id, Expires = Millis(DateTime.UtcNow.AddMinutes(2)) };
                    break;
                case "request":
                    if (!players.TryGetValue(target, out Player host) || !parties.TryGetValue(host.Party, out Party wanted) || party != null) throw new Failure(409, "PARTY_GONE");
                    wanted.Applications.Add(new Offer { Id = "apply-" + (++serial), From = me.Id, Expires = Millis(DateTime.UtcNow.AddMinutes(2)) });
                    break;
                case "accept":
                case "decline":
                case "block":
                    if (me.Invitation == null || me.Invitation.Id != offer || party != null) throw new Failure(409, "PARTY_GONE");
                    var from = players[me.Invitation.From]; me.Invitation = null;
                    if (action != "accept") break;
                    if (!parties.TryGetValue(from.Party, out Party joined)) { joined = new Party { Id = "party-" + (++serial), Leader = from.Id }; joined.Members.Add(from.Id); parties[joined.Id] = joined; from.Party = joined.Id; }
                    if (joined.Members.Count >= 5) throw new Failure(409, "PARTY_FULL");
                    joined.Members.Add(me.Id); me.Party = joined.Id;
                    break;
                case "approve":
                case "reject":
                    var application = leader ? party.Applications.FirstOrDefault(a => a.Id == offer && a.From == target) : null;
                    if (application == null) throw new Failure(409, "PARTY_GONE");
                    party.Applications.Remove(application);
                    if (action == "approve" && players[target].Party == "" && party.Members.Count < 5) { party.Members.Add(target); players[target].Party = party.Id; }
                    break;
                case "leave": if (party == null) throw new Failure(409, "PARTY_GONE"); Remove(party, me.Id); break;
                case "disband": if (!leader) throw new Failure(403, "PARTY_ROLE"); foreach (string id in party.Members.ToArray()) Remove(party, id); break;
                case "transfer": if (!leader || !party.Members.Contains(target) || target == me.Id) throw new Failure(403, "PARTY_ROLE"); party.Leader = target; break;
                case "kick": if (!leader || !party.Members.Contains(target) || target == me.Id) throw new Failure(403, "PARTY_ROLE"); Remove(party, target); break;
                default: throw new Failure(404, "NOT_FOUND");
            }
            return new Dictionary<string, object>();
        }

        void Remove(Party party, string id)
        {
            party.Members.Remove(id); players[id].Party = "";
            if (party.Leader == id && party.Members.Count > 0) party.Leader = party.Members[0];
            if (party.Members.Count == 1) Remove(party, party.Members[0]);
            if (party.Members.Count == 0) parties.Remove(party.Id);
        }

        static long Millis(DateTime utc) { return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }

        object Snapshot(Player me, string map)
        {
            var party = parties.TryGetValue(me.Party, out Party p) ? p : null;
            var view = new Dictionary<string, object> { { "enabled", true }, { "id", party == null ? "" : party.Id }, { "leaderId", party == null ? me.Id : party.Leader }, { "lobbyKey", "" },
                { "members", (party == null ? new List<string> { me.Id } : party.Members).Select(id => (object)new Dictionary<string, object> { { "playerId", id }, { "name", players[id].Name }, { "online", true } }).ToArray() },
                { "applications", party == null || party.Leader != me.Id ? new object[0] : party.Applications.Select(a => (object)new Dictionary<string, object> { { "id", a.Id }, { "playerId", a.From }, { "name", players[a.From].Name }, { "expiresAt", a.Expires } }).ToArray() } };
            if (me.Invitation != null) view["invitation"] = new Dictionary<string, object> { { "id", me.Invitation.Id }, { "fromPlayerId", me.Invitation.From }, { "fromName", players[me.Invitation.From].Name }, { "expiresAt", me.Invitation.Expires } };
            var notices = me.Notices.Select(type => (object)new Dictionary<string, object> { { "id", "notice-" + (++serial) }, { "type", type }, { "at", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) } }).ToArray();
            me.Notices.Clear();
            return new Dictionary<string, object> {
                { "reset", true }, { "cursor", "c" + cursor },
                { "status", new Dictionary<string, object> { { "maintenance", false }, { "announcement", Announcement }, { "announcementVersion", AnnouncementVersion }, { "announcementReadVersion", me.AnnouncementRead } } },
                { "rooms", rooms.Where(r => r.Map == map).Select(RoomJson).ToArray() }, { "chat", chat.ToArray() }, { "notices", notices },
                { "me", new Dictionary<string, object> { { "playerId", me.Id }, { "zone", Zone }, { "roomId", me.Room }, { "map", map }, { "workshopId", Workshop },
                    { "activeMatch", ActiveMatch(me) }, { "matchmaking", new Dictionary<string, object> { { "enabled", true }, { "state", "IDLE" } } },
                    { "connectionGuard", new Dictionary<string, object> { { "missed", me.Missed }, { "threshold", MissedThreshold }, { "policy", "WARN" }, { "testState", me.TestState } } },
                    { "party", view }, { "zones", new object[] { new Dictionary<string, object> { { "id", Zone }, { "name", "主大厅" } } } } } }
            };
        }

        object ActiveMatch(Player me)
        {
            if (me.Match == "") return null;
            return new Dictionary<string, object> { { "matchId", me.Match }, { "state", "SERVER_READY" }, { "map", matches[me.Match].Map }, { "workshopId", Workshop }, { "connectionTest", matches[me.Match].Test } };
        }

        object MatchJson(Match match)
        {
            return new Dictionary<string, object> { { "id", match.Id }, { "workshopId", Workshop }, { "map", match.Map }, { "state", "SERVER_READY" },
                { "players", match.Players.Select(id => (object)new Dictionary<string, object> { { "playerId", id } }).ToArray() },
                { "instance", new Dictionary<string, object> { { "connectReady", true } } },
                { "connection", new Dictionary<string, object> { { "strategy", "DIRECT" }, { "host", "127.0.0.1" }, { "port", 27015 }, { "password", match.Password } } } };
        }

        object Active(IEnumerable<string> only)
        {
            var rows = players.Values.Where(p => only == null || only.Contains(p.Id));
            Func<Player, object> row = p => new Dictionary<string, object> { { "playerId", p.Id }, { "state", p.Match != "" ? "PLAYING" : "WAITING" }, { "zone", Zone }, { "roomNumber", p.Room == "" ? 0 : rooms.First(r => Id(r) == p.Room).Number }, { "partySize", p.Party == "" ? 1 : parties[p.Party].Members.Count } };
            return new Dictionary<string, object> { { "waiting", rows.Where(p => p.Match == "").Select(row).ToArray() }, { "playing", rows.Where(p => p.Match != "").Select(row).ToArray() } };
        }

        static string Id(Room room) { return "room-" + room.Map + "-" + room.Number; }

        object RoomJson(Room room)
        {
            Func<int, object[]> team = side => Enumerable.Range(side * 5, 5).Where(i => room.Seats[i] != null).Select(i => (object)new Dictionary<string, object> {
                { "playerId", room.Seats[i] }, { "name", players[room.Seats[i]].Name }, { "team", side == 0 ? "RADIANT" : "DIRE" }, { "slot", i - side * 5 } }).ToArray();
            var json = new Dictionary<string, object> { { "id", Id(room) }, { "map", room.Map }, { "workshopId", Workshop }, { "mode", room.Mode }, { "number", room.Number }, { "capacity", 10 },
                { "players", room.Seats.Count(s => s != null) }, { "ownerId", room.Owner }, { "radiant", team(0) }, { "dire", team(1) }, { "version", room.Version },
                { "state", room.State }, { "visibility", room.Visibility }, { "zone", Zone }, { "serverId", room.ServerId }, { "queued", room.Queued } };
            if (room.Queued) json["queue"] = new Dictionary<string, object> { { "position", 1 }, { "since", room.QueuedAt.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) } };
            if (room.State == "READY_CHECK")
                json["readyCheck"] = new Dictionary<string, object> { { "state", "ACTIVE" }, { "id", room.ReadyId }, { "deadline", room.Deadline.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) },
                    { "players", room.Ready.Select(r => (object)new Dictionary<string, object> { { "playerId", r.Key }, { "state", r.Value ? "ACCEPTED" : "PENDING" } }).ToArray() },
                    { "accepted", room.Ready.Values.Count(v => v) }, { "total", room.Ready.Count } };
            return json;
        }
    }
}

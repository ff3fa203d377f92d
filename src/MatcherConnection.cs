/*
 * Turns a matchmaking reply dictionary into a connection only after checking, in order, the match
 * id, player membership, workshop and map scope, match state, instance readiness, and a direct
 * host, password and port. Each failed check throws a MatcherRequestException carrying a short
 * code. The resulting object renders the host, port and password as a client URI, an endpoint or a
 * console command, and IsConsoleCommand accepts exactly the command shape it builds. A second
 * parser reads a player's connection status, rejecting any field that is missing, of the wrong
 * type, too long or holding control characters. The remaining classes are plain mutable holders
 * for rooms, members, ready checks, chat, notices, regions and servers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelreRa
{
    /// <summary>
    /// Instances exist only through Parse, so host, port and password have always passed SafeHost,
    /// the 1–65535 port range and the lowercase-alphanumeric password pattern.
    /// </summary>
    public sealed class MatcherConnection
    {
        private readonly string host;
        private readonly string password;
        private readonly int port;
        internal bool AllowRunningGameRestart;

        private MatcherConnection(string host, int port, string password)
        {
            this.host = host;
            this.port = port;
            this.password = password;
        }

        internal string ClientUri(bool steamChina)
        {
            return (steamChina ? "steamchina" : "steam") +
                "://connect/" + host + ":" +
                port.ToString(CultureInfo.InvariantCulture) +
                (password.Length == 0 ? "" : "/" + password);
        }

        internal string Endpoint
        {
            get { return host + ":" + port.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// The password holds only a–z and 0–9, and the host only letters, digits, dots and
        /// hyphens, so no quote or semicolon from the reply can reach this text. For host "game1",
        /// port 27015 and password "ab12" it reads password "ab12";connect game1:27015.
        /// </summary>
        internal string ConsoleCommand
        {
            get
            {
                return "password \"" + password + "\";connect " +
                    host + ":" + port.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Only these three states count as joinable. Parse has already given terminal and pending
        /// states their own codes before it calls this.
        /// </summary>
        internal static bool IsReadyState(string state)
        {
            return state == "SERVER_READY" || state == "CONNECTING" || state == "IN_GAME";
        }

        public static MatcherConnection Parse(MatcherReply reply, string expectedMatch,
            string expectedPlayer, string expectedWorkshop = null, string expectedMap = null)
        {
            IDictionary<string, object> d = reply.Data;
            // Scope and identity are checked before anything else. A reply for another match,
            // player, workshop or map therefore fails with a mismatch code, even if its state or
            // connection data would also be bad.
            RequireAuthority(reply, expectedMatch, expectedPlayer, expectedWorkshop, expectedMap);
            object value;
            string state = d.TryGetValue("state", out value) ? value as string : null;
            // Terminal, pending and unrecognised states get distinct codes. A missing or
            // non-string state becomes null and falls through to INVALID_RESPONSE.
            if (state == "FINISHED" || state == "FAILED") {
                throw Failure("MATCH_STATE_CHANGED");
            }
            if (new[] { "CREATED", "PROVISIONING", "ALLOCATING", "SERVER_STARTING" }.Contains(state)) {
                throw Failure("MATCH_NOT_READY");
            }
            if (!IsReadyState(state)) {
                throw Failure("INVALID_RESPONSE");
            }
            // connectReady must be an actual bool: a missing instance or a string "true" is an
            // invalid response, while false means MATCH_NOT_READY.
            if (!d.TryGetValue("instance", out value) ||
                !(value is IDictionary<string, object> instance) ||
                !instance.TryGetValue("connectReady", out value) || !(value is bool)) {
                throw Failure("INVALID_RESPONSE");
            }
            if (!(bool)value) {
                throw Failure("MATCH_NOT_READY");
            }
            // Only the DIRECT strategy yields a connection. Any other or missing strategy is
            // reported as unsupported rather than invalid.
            if (!d.TryGetValue("connection", out value) ||
                !(value is IDictionary<string, object> connection) ||
                !connection.TryGetValue("strategy", out value) || (value as string) != "DIRECT") {
                throw Failure("UNSUPPORTED_CONNECTION");
            }
            if (!connection.TryGetValue("host", out value) ||
                !(value is string host) || !SafeHost(host)) {
                throw Failure("INVALID_CONNECTION");
            }
            // An empty password passes the {0,64} range, and ClientUri then omits its trailing
            // segment.
            if (!connection.TryGetValue("password", out value) ||
                !(value is string password) || !Regex.IsMatch(password, @"\A[a-z0-9]{0,64}\z")) {
                throw Failure("INVALID_CONNECTION");
            }
            int parsedPort;
            // The port must arrive as a numeric type and then reparse as plain digits. A long
            // 27015 becomes "27015" and passes; decimal 27015.5 fails on the point; -1 fails on
            // the sign; 70000 parses but fails the range check.
            if (!connection.TryGetValue("port", out value) ||
                !((value is int) || (value is long) || (value is decimal)) ||
                !int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                    NumberStyles.None, CultureInfo.InvariantCulture, out parsedPort) ||
                parsedPort < 1 || parsedPort > 65535) {
                throw Failure("INVALID_CONNECTION");
            }
            return new MatcherConnection(host, parsedPort, password);
        }

        /// <summary>
        /// Applies the default workshop and map when none is given, then requires the expected
        /// scope to be valid and the reply's id, workshopId and map to match exactly. Because
        /// RequireIdentity runs first, a wrong match id is reported as MATCH_MEMBERSHIP_MISMATCH,
        /// never as WORKSHOP_MISMATCH.
        /// </summary>
        internal static void RequireAuthority(MatcherReply reply, string expectedMatch,
            string expectedPlayer, string expectedWorkshop = null, string expectedMap = null)
        {
            RequireIdentity(reply, expectedMatch, expectedPlayer);
            expectedWorkshop = expectedWorkshop ?? Game.WorkshopId;
            expectedMap = expectedMap ?? "dota";
            // An invalid scope from the caller, such as workshop "0" or map "-x", throws here
            // before the reply is compared.
            if (!ValidScope(expectedWorkshop, expectedMap)) {
                throw Failure("WORKSHOP_MISMATCH");
            }
            IDictionary<string, object> data = reply.Data;
            object value;
            if (!data.TryGetValue("id", out value) || (value as string) != expectedMatch ||
                string.IsNullOrEmpty(expectedMatch) ||
                !data.TryGetValue("workshopId", out value) || (value as string) != expectedWorkshop ||
                !data.TryGetValue("map", out value) || (value as string) != expectedMap) {
                throw Failure("WORKSHOP_MISMATCH");
            }
        }

        /// <summary>
        /// The match id must be non-empty and equal the reply's id. The players list is checked
        /// only when it is present and non-null. It must then be an object array of at most 64
        /// entries that includes a dictionary whose playerId equals expectedPlayer. A reply without
        /// players passes on the id alone.
        /// </summary>
        internal static void RequireIdentity(MatcherReply reply, string expectedMatch,
            string expectedPlayer)
        {
            IDictionary<string, object> data = reply.Data;
            object value;
            if (string.IsNullOrEmpty(expectedMatch) || !data.TryGetValue("id", out value) ||
                (value as string) != expectedMatch) {
                throw Failure("MATCH_MEMBERSHIP_MISMATCH");
            }
            if (data.TryGetValue("players", out value) && value != null) {
                object[] players = value as object[];
                if (players == null || players.Length > 64 ||
                    !players.OfType<IDictionary<string, object>>().Any(p =>
                        p.TryGetValue("playerId", out value) &&
                        (value as string) == expectedPlayer)) {
                    throw Failure("MATCH_MEMBERSHIP_MISMATCH");
                }
            }
        }

        /// <summary>
        /// Workshop must be 1–20 digits with no sign or spaces, fit in a ulong and be above zero.
        /// Map must be 1–64 letters, digits, underscores or hyphens, not starting with a hyphen.
        /// Example: "123" with "dota" passes, "00" fails as zero, and "12a" fails to parse.
        /// </summary>
        internal static bool ValidScope(string workshop, string map)
        {
            ulong id;
            return workshop != null && workshop.Length <= 20 &&
                ulong.TryParse(workshop, NumberStyles.None, CultureInfo.InvariantCulture, out id) &&
                id > 0 && map != null && Regex.IsMatch(map, @"\A[a-zA-Z0-9_][a-zA-Z0-9_-]{0,63}\z");
        }

        /// <summary>
        /// Requires 1–253 characters of letters, digits, dots and hyphens that start and end with a
        /// letter or digit and hold no empty label. So "a.b" passes, while ".a", "a-" and "a..b"
        /// fail.
        /// </summary>
        private static bool SafeHost(string host)
        {
            return host.Length <= 253 &&
                Regex.IsMatch(host, @"\A[a-zA-Z0-9](?:[a-zA-Z0-9.-]{0,251}[a-zA-Z0-9])?\z") &&
                !host.Contains("..");
        }

        /// <summary>
        /// Recognises only the exact text ConsoleCommand produces, then reapplies the host rules
        /// and narrows the up-to-five-digit port to 1–65535. A port of 0 or 99999 is rejected, and
        /// null returns false rather than throwing.
        /// </summary>
        internal static bool IsConsoleCommand(string command)
        {
            if (command == null) {
                return false;
            }
            Match m = Regex.Match(command, @"\Apassword ""[a-z0-9]{0,64}"";connect ([a-zA-Z0-9.-]{1,253}):([0-9]{1,5})\z");
            int port;
            return m.Success && SafeHost(m.Groups[1].Value) &&
                int.TryParse(m.Groups[2].Value, out port) && port >= 1 && port <= 65535;
        }

        /// <summary>
        /// Every parse failure is built the same way, so callers can tell failures apart only by
        /// the code string.
        /// </summary>
        private static MatcherRequestException Failure(string code)
        {
            return new MatcherRequestException(code, 200, false, 0);
        }
    }

    /// <summary>
    /// Holds one check of a player's link to a match. The constructor reconciles the three raw
    /// signals so that Known, Connected and ConnectionState never contradict each other.
    /// </summary>
    internal sealed class MatcherPlayerConnectionStatus
    {
        internal readonly bool HasActiveMatch;
        internal readonly string MatchId;
        internal readonly string MatchState;
        internal readonly string GameState;
        internal readonly bool Connected;
        internal readonly MatcherPlayerConnectionState ConnectionState;
        internal readonly bool Known;
        internal readonly DateTime CheckedAtUtc;

        private MatcherPlayerConnectionStatus(bool hasActiveMatch, string matchId,
            string matchState, string gameState, bool connected,
            MatcherPlayerConnectionState connectionState, bool known, DateTime checkedAtUtc)
        {
            HasActiveMatch = hasActiveMatch;
            MatchId = matchId;
            MatchState = matchState;
            GameState = gameState;
            // A status is known only if the reply says so, its state is not UNKNOWN, and any
            // CONNECTED state is backed by connected true. Example: known true, CONNECTED and
            // connected false give Known false, Connected false and state Unknown. Known true,
            // LOADING and connected true give Known true but Connected false.
            Known = known && connectionState != MatcherPlayerConnectionState.Unknown &&
                (connectionState != MatcherPlayerConnectionState.Connected || connected);
            Connected = Known && connectionState == MatcherPlayerConnectionState.Connected;
            ConnectionState = Known ? connectionState : MatcherPlayerConnectionState.Unknown;
            CheckedAtUtc = checkedAtUtc;
        }

        internal static MatcherPlayerConnectionStatus Parse(MatcherReply reply,
            string expectedMatch)
        {
            // A null reply, null data or empty expected id counts as an invalid response.
            if (reply == null || reply.Data == null || string.IsNullOrEmpty(expectedMatch)) {
                throw InvalidResponse();
            }
            IDictionary<string, object> d = reply.Data;
            string match = ReadText(d, "matchId", 128);
            // matchId must equal the expected id under ordinal comparison before any other field
            // is read.
            if (!string.Equals(match, expectedMatch, StringComparison.Ordinal)) {
                throw new MatcherRequestException("MATCH_MEMBERSHIP_MISMATCH", 200, false, 0);
            }
            DateTimeOffset checkedAt;
            // The timestamp must be UTC, written with a trailing Z or an offset of exactly zero,
            // with up to seven fraction digits. A +02:00 offset parses but fails the zero-offset
            // test.
            if (!DateTimeOffset.TryParseExact(ReadText(d, "checkedAt", 40), UtcFormats,
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out checkedAt) ||
                checkedAt.Offset != TimeSpan.Zero) {
                throw InvalidResponse();
            }
            // Arguments are evaluated left to right, so the first missing or malformed field
            // throws INVALID_RESPONSE and no status is built.
            return new MatcherPlayerConnectionStatus(ReadBoolean(d, "hasActiveMatch"), match,
                ReadText(d, "matchState", 64), ReadText(d, "gameState", 64),
                ReadBoolean(d, "connected"), ReadConnectionState(ReadText(d, "connectionState", 32)),
                ReadBoolean(d, "known"), checkedAt.UtcDateTime);
        }

        /// <summary>
        /// Every listed token maps to its enum value, including "UNKNOWN". Any other text,
        /// including lowercase forms, throws instead of falling back to Unknown.
        /// </summary>
        private static MatcherPlayerConnectionState ReadConnectionState(string state)
        {
            switch (state) {
            case "NONE": return MatcherPlayerConnectionState.None;
            case "STARTING": return MatcherPlayerConnectionState.Starting;
            case "NOT_JOINED": return MatcherPlayerConnectionState.NotJoined;
            case "LOADING": return MatcherPlayerConnectionState.Loading;
            case "CONNECTED": return MatcherPlayerConnectionState.Connected;
            case "DISCONNECTED": return MatcherPlayerConnectionState.Disconnected;
            case "ABANDONED": return MatcherPlayerConnectionState.Abandoned;
            case "ENDED": return MatcherPlayerConnectionState.Ended;
            case "UNKNOWN": return MatcherPlayerConnectionState.Unknown;
            default: throw InvalidResponse();
            }
        }

        /// <summary>
        /// A missing key, a non-string value, text longer than maximumLength or any control
        /// character all throw. An empty string is returned as is.
        /// </summary>
        private static string ReadText(IDictionary<string, object> data, string key,
            int maximumLength)
        {
            object value;
            string text = data.TryGetValue(key, out value) ? value as string : null;
            if (text == null || text.Length > maximumLength || text.Any(char.IsControl)) {
                throw InvalidResponse();
            }
            return text;
        }

        /// <summary>
        /// Requires a real bool under the key; a missing key or a value such as "true" or 1 throws.
        /// </summary>
        private static bool ReadBoolean(IDictionary<string, object> data, string key)
        {
            object value;
            if (!data.TryGetValue(key, out value) || !(value is bool)) {
                throw InvalidResponse();
            }
            return (bool)value;
        }

        private static MatcherRequestException InvalidResponse()
        {
            return new MatcherRequestException("INVALID_RESPONSE", 200, false, 0);
        }

        /// <summary>
        /// The literal-Z formats read UTC marked with Z. The zzz formats accept numeric offsets,
        /// which Parse then restricts to zero. FFFFFFF allows zero to seven fraction digits.
        /// </summary>
        private static readonly string[] UtcFormats = {
            "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
            "yyyy-MM-dd'T'HH:mm:sszzz", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz",
        };
    }

    /// <summary>
    /// This and the following classes only hold values; none of them validates its fields.
    /// </summary>
    public sealed class FixedRoomSummary
    {
        public string Id;
        public string Name;
        public string OwnerName;
        public string Mode;
        public string Region;
        public int Number;
        public int Capacity;
        public int Players;
        /// <summary>
        /// Returns Name unchanged.
        /// </summary>
        public string DisplayName { get { return Name; } }
    }

    public sealed class FixedNetworkNode
    {
        public string ServerId;
        public string Route;
        public string Status;
        public double? Rtt;
        public int? Received;
        public bool Checked;
        public DateTime Completed;
        public DateTime Expires;
    }

    public sealed class FixedRoomMember
    {
        public string Id;
        public string Name;
        public int Team;
        public int Slot;
        public int? Rating;
        public int? Ping;
        public bool Ready;
        public bool ReadyPending;
        public bool IsSelf;
        public bool Owner;
        /// <summary>
        /// Starts as an empty array, so readers can enumerate it without a null check until it is
        /// replaced.
        /// </summary>
        public FixedNetworkNode[] Network = new FixedNetworkNode[0];
    }

    public sealed class FixedReadyPlayer
    {
        public string Id;
        public bool Ready;
        public bool Pending;
        public bool IsSelf;
    }

    public sealed class FixedLobbyRoom
    {
        public FixedRoomSummary Summary;
        public int Number;
        public ulong Version;
        public string State;
        public string Visibility;
        public string RegionId;
        public string ServerId;
        public string StartMode;
        public string Shuffle;
        public string Zone;
        public string Mode;
        public string ReadyCheckId;
        public string Password;
        public string MatchId;
        public string TargetServerId;
        public string TargetName;
        public string MapChoiceId;
        public bool RankedAvailable;
        public bool Queued;
        public bool TargetAuto;
        public bool PartyShuffle;
        public bool UnassignedSeats;
        public int MinRating;
        public int MaxRating;
        public int? QueuePosition;
        public DateTime? ReadyDeadlineUtc;
        public DateTime? QueueSinceUtc;
        public FixedRoomMember[] Members;
        public int ReadyAccepted;
        public int ReadyTotal;
        public FixedMapChoice[] MapChoices;
        /// <summary>
        /// Counts players the summary reports but the member list lacks. A summary of 5 with 3
        /// members gives 2; no summary gives 0; more members than players clamps to 0 instead of
        /// going negative.
        /// </summary>
        public int UnreportedMembers
        {
            get { return Summary == null ? 0 :
                Math.Max(0, Summary.Players - (Members == null ? 0 : Members.Length)); }
        }
        /// <summary>
        /// Empty by default, like Network on members.
        /// </summary>
        public FixedReadyPlayer[] ReadyPlayers = new FixedReadyPlayer[0];
    }

    public sealed class FixedMapChoice
    {
        public string Id;
        public string Name;
    }

    public sealed class FixedLobbyZone
    {
        public string Id;
        public string Name;
    }

    public sealed class FixedLobbyChat
    {
        public string Id;
        public string PlayerId;
        public string Name;
        public string Text;
        public string Badge;
        public string BadgeColor;
        public DateTime CreatedUtc;
    }

    public sealed class FixedLobbyNotice
    {
        public string Id;
        public string Type;
        public string Reason;
        public string Title;
        public string Body;
    }

    public sealed class FixedLobbyData
    {
        public LobbyConnectionGuard ConnectionGuard;
        public bool MatchConnectionTest;
        public FixedLobbyRoom[] Rooms;
        public FixedParty Party;
        public string PlayerId;
        public string RoomId;
        public string MatchId;
        public string MatchState;
        public string MatchMap;
        public string MatchWorkshop;
        public string VersionStatus;
        public string Announcement;
        public string MaintenanceMessage;
        public string Zone;
        public string PreferredRoomMode;
        public int AnnouncementVersion;
        public int AnnouncementReadVersion;
        public bool Maintenance;
        public bool OtherLobby;
        public bool CooldownKnownClear;
        public bool MatchmakingEnabled;
        public bool MatchmakingBusy;
        public DateTime? ServerTimeUtc;
        public DateTime? CooldownUntilUtc;
        public FixedLobbyZone[] Zones;
        public FixedLobbyChat[] Chat;
    }

    public sealed class FixedLobbySnapshot
    {
        public FixedRoomSummary[] Rooms;
        public FixedLobbyNotice[] Notices;
        public FixedLobbyData Remote;
        public string Cursor;
        public string ProbeSessionId;
        public string ProbeSessionState;
        /// <summary>
        /// Defaults to an empty array, like Network on FixedRoomMember.
        /// </summary>
        public FixedNetworkNode[] Network = new FixedNetworkNode[0];
    }

    public sealed class MatcherRegion
    {
        public string Id;
        public string Name;
        public string Status;
        public bool Selectable;
    }

    public sealed class MatcherServer
    {
        public string Id;
        public string Name;
        public string RegionId;
        public string Status;
        public string PingUrl;
        public string Route;
        public int? PingMs;
        public DateTime PingAt;
    }

    public sealed class FixedActivePlayer
    {
        public string Id;
        public string State;
        public string Zone;
        public int RoomNumber;
        public int? PartySize;
        public bool Playing;
    }
}

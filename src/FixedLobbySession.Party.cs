/*
 * Party state and permissions of FixedLobbySession (Party, HasTeam, PartyLeader, seat needs,
 * invite waits, CanPartyAction) and Steam party verification, plus smaller members: the connection
 * gates (CanDispatchAutomatically, BeginManualConnect, CompleteConnect, CheckConnectionContext),
 * NoteFailure, which turns a server rejection into retry, chat-cooldown and room-lock deadlines on
 * the shared clock, chat cleaning, the mailbox scope and announcement acknowledgement,
 * RefreshActiveAsync, quick-match eligibility and Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SelreRa; public sealed partial class FixedLobbySession : IDisposable
{
    /// <summary>
    /// Never while GameControlsMatch is set. For an id that is reconnecting, this requires
    /// AutoReconnect and a still-disconnected state. For any other id, it only requires that
    /// auto-connect is not suppressed.
    /// </summary>
    internal bool CanDispatchAutomatically(string id) => (!GameControlsMatch && (!IsReconnecting(id) ? !AutoConnectSuppressed(id) : AutoReconnect && connections.StillDisconnected));
    internal bool IsAutomaticConnectionRetry(string id) => connections.IsAutomaticRetry(id);
    internal bool BeginManualConnect(string id)
    {
        return connections.Begin(id, false, clock.Elapsed.TotalSeconds);
    }
    internal bool CompleteConnect(string id, bool accepted, bool retryableFailure = false, int retryAfterSeconds = 0)
    {
        return connections.Complete(id, accepted, retryableFailure, clock.Elapsed.TotalSeconds, retryAfterSeconds);
    }
    void NoteFailure(MatcherRequestException error, string room, bool chat)
    {
        // Uncertain reflects only the latest failure, so a later failure whose write outcome is
        // known clears it.
        Uncertain = error.WriteOutcomeUnknown;
        if (error.Code == "LEAVE_COOLDOWN") leaveCooldownMessage = string.IsNullOrEmpty(error.ServerMessage) ? L.T("请等待入房冷却结束后重试。") : error.ServerMessage;
        // The retry delay is clamped to 1–60 seconds: RetryAfterSeconds 0 gives now+1, and 120
        // gives now+60.
        var until = clock.Elapsed.TotalSeconds + Math.Min(60, Math.Max(1, error.RetryAfterSeconds));
        // A 429 starts the chat cooldown for chat requests and the general retry window for
        // everything else.
        if (error.Status == 429) { if (chat) chatUntil = until; else retryUntil = until; }
        // The room lock reuses the same clamped deadline, whatever the HTTP status.
        if (error.Code is "REJECT_LOCKED" or "KICK_LOCKED") { joinLockedRoom = room; joinUntil = until; }
        // An unauthorized reply or an outdated client drops the session, so later writes need a
        // fresh login.
        if (error.Status == 401) { authenticated = false; client.ClearSession(); }
        if (error.Code == "CLIENT_OUTDATED") { authenticated = false; client.ClearSession(); }
    }
    sealed class ZoneFeed
    {
        public FixedLobbySnapshot Snapshot;
        public double Received;
    }
    /// <summary>
    /// Removes ASCII control characters (0x00–0x1F and 0x7F) before trimming, and turns null into
    /// an empty string: "hi\n" becomes "hi".
    /// </summary>
    public static string CleanChat(string text) => Regex.Replace(text ?? "", "[\\x00-\\x1f\\x7f]", "").Trim();
    public static int ChatLength(string text) => MatcherClient.ChatLength(text);
    /// <summary>
    /// Custom accessors update the backing field mailboxScopeChanged with a compare-and-swap loop. If another
    /// thread changed the delegate between the read and the swap, the loop retries against the
    /// newly seen value, so concurrent subscriptions are never lost.
    /// </summary>
    internal event Action MailboxScopeChanged
    {
        add { Action next = mailboxScopeChanged; while (true) { var seen = Interlocked.CompareExchange(ref mailboxScopeChanged, (Action)Delegate.Combine(next, value), next); if ((object)seen == next) break; next = seen; } }
        remove { Action next = mailboxScopeChanged; while (true) { var seen = Interlocked.CompareExchange(ref mailboxScopeChanged, (Action)Delegate.Remove(next, value), next); if ((object)seen == next) break; next = seen; } }
    }
    internal CancellationToken MailboxLifetime => cancellation;
    /// <summary>
    /// Null while closed, while changing zone, when there is no remote data, or when the remote
    /// zone differs from the client's zone. Otherwise the key combines session, map, zone and zone
    /// epoch, so a change to any of them yields a new key and invalidates work tagged with the old
    /// one.
    /// </summary>
    internal string MailboxScope => IsClosed || ChangingZone || Snapshot?.Remote is null || Snapshot.Remote.Zone != client.Zone ? null : Account.SessionKey + "|" + Map + "|" + client.Zone + "|" + activeZoneEpoch;
    /// <summary>
    /// Unread only when the version is above both the locally remembered read version for this zone
    /// and the server's read version. With local 3 and server 4, announcement 5 is unread but 4 is
    /// not.
    /// </summary>
    public bool AnnouncementUnread => MailboxScope is not null && !string.IsNullOrWhiteSpace(Snapshot.Remote.Announcement) && Snapshot.Remote.AnnouncementVersion > Math.Max(seenAnnouncements.TryGetValue(client.Zone, out var read) ? read : 0, Snapshot.Remote.AnnouncementReadVersion);
    public Task MarkAnnouncementReadAsync()
    {
        return AnnouncementUnread ? MarkScopedAnnouncementReadAsync(MailboxScope, Snapshot.Remote.AnnouncementVersion, () => true) : Task.FromResult(false);
    }
    internal async Task MarkScopedAnnouncementReadAsync(string scope, int version, Func<bool> active)
    {
        // This check runs before the acknowledgement so that an already-read or replaced
        // announcement is not sent.
        if (scope != MailboxScope || !AnnouncementUnread || version != Snapshot.Remote.AnnouncementVersion) return;
        var zone = client.Zone;
        var epoch = activeZoneEpoch;
        await client.ReadAnnouncementAsync(version, cancellation);
        // Repeated after the await: if the scope, zone, epoch or version moved, or the caller's
        // active callback now returns false, nothing is recorded locally.
        if (scope != MailboxScope || zone != client.Zone || activeZoneEpoch != epoch || version != Snapshot.Remote.AnnouncementVersion || active is not null && !active()) return;
        seenAnnouncements[client.Zone] = Snapshot.Remote.AnnouncementVersion;
    }
    /// <summary>
    /// Exactly four ASCII digits; \A and \z also reject a trailing newline. "0123" passes, "123"
    /// and "12345" fail.
    /// </summary>
    public static bool ValidPassword(string value) => value is not null && Regex.IsMatch(value, "\\A[0-9]{4}\\z");
    sealed class ActiveAuthority
    {
        public string Workshop;
        public string Map;
    }
    public Task RefreshActiveAsync()
    {
        // Concurrent callers share the in-flight read rather than starting a second request.
        return activeTask is not null && !activeTask.IsCompleted ? activeTask : activeTask = ReadActiveCoreAsync();
    }
    bool QuickMatchEligible => (ConnectionGuard is not { BlocksRooms: true } && !HasUnfinishedMatch && !PartyMatchingBusy && !ActiveMatch && !AbandonPending && Room is null && Regions.Any(r => r.Selectable));
    public bool CanQuickMatch => CanWrite && QuickMatchEligible;
    public Task AbandonAsync(string match)
    {
        return AbandonMatchCoreAsync(match);
    }
    /// <summary>
    /// Returns the remote data or throws a non-retryable MATCH_STATE_CHANGED when there is no
    /// remote data, the match id is empty or different, the lobby is in maintenance, an abandon of
    /// this match is pending, or the match is not in a ready state.
    /// </summary>
    FixedLobbyData CheckConnectionContext(string match) => Snapshot?.Remote is not { } remote || string.IsNullOrEmpty(match) || remote.MatchId != match || remote.Maintenance || pendingAbandon == match || !MatcherConnection.IsReadyState(remote.MatchState) ? throw new MatcherRequestException("MATCH_STATE_CHANGED", 409, false) : remote;
    public void Dispose()
    {
        // Dispose is idempotent. The lifetime source is cancelled before the client is disposed,
        // so pending operations see cancellation first.
        if (disposed) return;
        disposed = true;
        networkProbe.Dispose();
        lifetime.Cancel();
        client.Dispose();
        lifetime.Dispose();
    }
    public bool CanVerifyPartySteam => ShowPartySteamVerification && !VerifyingPartySteam && CanWrite;
    /// <summary>
    /// Offered only when the client supports Steam party login, a snapshot exists, no party is
    /// visible, and the session is not yet verified.
    /// </summary>
    public bool ShowPartySteamVerification => client.SupportsSteamPartyLogin && Snapshot is not null && Party is null && !steamPartySessionVerified;
    public bool VerifyingPartySteam { get; private set; }
    internal string PartyVerificationStatus { get; private set; }

    internal Task AutoVerifyPartySteamAsync()
    {
        if (partyVerificationTask is not null && !partyVerificationTask.IsCompleted) return partyVerificationTask;
        // The in-flight task is reused. A new attempt waits for nextPartyVerification, which
        // failures push 1800 seconds ahead and a lost party 5 seconds ahead.
        return CanVerifyPartySteam && clock.Elapsed.TotalSeconds >= nextPartyVerification ? VerifyPartySteamAsync() : Task.FromResult(false);
    }
    public Task VerifyPartySteamAsync()
    {
        if (partyVerificationTask is not null && !partyVerificationTask.IsCompleted) return partyVerificationTask;
        return CanVerifyPartySteam ? partyVerificationTask = VerifyPartySteamCoreAsync() : Task.FromResult(false);
    }
    void ObservePartyAuthorization()
    {
        // A verified session with no visible party is treated as lost authorization, and a retry
        // is scheduled in 5 seconds.
        if (!steamPartySessionVerified || Party is not null) return;
        steamPartySessionVerified = false;
        PartyVerificationStatus = "队伍连接已失效，正在自动恢复。";
        nextPartyVerification = clock.Elapsed.TotalSeconds + 5;
    }
    public FixedParty Party => Snapshot?.Remote.Party;
    public bool HasTeam => Party is { Members.Length: > 1 };
    public bool PartyLeader => Party is not null && Party.LeaderId == player;
    public bool PartyMatchingBusy => Snapshot is { Remote.MatchmakingBusy: true };
    public bool CanOpenPartyInvite => CanWrite && !PartyMatchingBusy && Party is { Members.Length: < 5 };
    public bool IsPartyRoomEntry(FixedLobbyRoom room) => room is { PartyShuffle: true } && HasTeam;
    /// <summary>
    /// Empty for non-shuffle rooms and "solo" without a team. Otherwise it is the party id followed
    /// by the sorted member ids, each marked + if already seated: party P with a unseated and b
    /// seated gives "P|a-,b+".
    /// </summary>
    internal string PartyAdmissionKey(FixedLobbyRoom room) => room is not { PartyShuffle: true } ? "" : !HasTeam ? "solo" : Party.Id + "|" + string.Join(",", Party.Members.OrderBy(member => member.Id, StringComparer.Ordinal).Select(member => member.Id + (room.Members.Any(seat => seat.Id == member.Id) ? "+" : "-")));
    public int PartySeatsNeeded(FixedLobbyRoom room)
    {
        if (room is null) return 0;
        // A solo entry needs one seat unless the player is already in this room; a party entry
        // needs one seat per unseated member.
        return !IsPartyRoomEntry(room) ? room.Summary.Id != Room?.Summary.Id ? 1 : 0 : Party.Members.Count(member => !room.Members.Any(seated => seated.Id == member.Id));
    }
    public bool RoomJoinRequiresPassword(FixedLobbyRoom room) => room is { Visibility: "PRIVATE" } && Room?.Summary.Id != room.Summary.Id;
    /// <summary>
    /// The home zone is the text after the last '@' in LobbyKey: "x@z1" gives "z1", and a key
    /// without '@' gives "".
    /// </summary>
    public string PartyHomeZoneId => ((Party?.LobbyKey ?? "") is { } home && home.LastIndexOf('@') is var marker && marker >= 0 ? home.Substring(marker + 1) : "");
    public string PartyRoomEntryIssue(FixedLobbyRoom room)
    {
        if (!IsPartyRoomEntry(room)) return "";
        // A party whose home zone differs from the room's zone must switch zones first; the zone's
        // display name is shown when known.
        if (PartyHomeZoneId is { Length: > 0 } zone && zone != room.Zone)
        {
            var name = Snapshot.Remote.Zones.FirstOrDefault(candidate => candidate.Id == zone)?.Name ?? zone;
            return string.Format(CultureInfo.CurrentCulture, L.T("请切换到{0}后整队入房。"), name);
        }
        var seats = PartySeatsNeeded(room);
        var open = Math.Max(0, room.Summary.Capacity - room.Summary.Players);
        // There is no issue when the seats fit, or when some seats are open and a member is
        // offline. Needing 3 seats with 2 open and everyone online yields the message with 3 and
        // 2; with 0 open, any need yields it.
        return seats <= open || open != 0 && !Party.Members.All(member => member.Online) ? "" : FixedLobbyCopy.T("TEXT_HTTP_JOIN_PARTY_SEATS").Replace("{p0}", seats.ToString(CultureInfo.CurrentCulture)).Replace("{p1}", open.ToString(CultureInfo.CurrentCulture));
    }
    /// <summary>
    /// Server time is advanced by the local time elapsed since the last reply, so cooldowns follow
    /// the server clock; without server time, the local UTC clock is used.
    /// </summary>
    public DateTime PartyNowUtc => Snapshot?.Remote.ServerTimeUtc?.AddSeconds(Math.Max(0, clock.Elapsed.TotalSeconds - receivedAt)) ?? DateTime.UtcNow;
    public int PartyInviteSeconds(string target = null)
    {
        var group = Party;
        if (group is null) return 0;
        var wait = group.InviteAvailableUtc ?? DateTime.MinValue;
        // A locally recorded block for this target extends the wait only when the party allows
        // invite blocking.
        if (group.InviteBlockMinutes > 0 && target is not null && blockedInvites.TryGetValue(target, out var blocked) && blocked > wait) wait = blocked;
        // Rounded up and clamped to 0..int.MaxValue: 2.1 seconds remaining reports 3.
        return (int)Math.Min(int.MaxValue, Math.Max(0, Math.Ceiling((wait - PartyNowUtc).TotalSeconds)));
    }
    public bool CanPartyAction(string action, string target = null, string offerId = null) => CanWrite && PartyActionAllowed(action, target, offerId);
    bool PartyActionAllowed(string action, string target, string offerId)
    {
        var group = Party;
        // Nothing is allowed during matchmaking, maintenance, a foreign lobby, an uncertain write
        // or an active retry window.
        if (group is null || PartyMatchingBusy || Snapshot.Remote.Maintenance || Snapshot.Remote.OtherLobby || Uncertain || RetrySeconds != 0) return false;
        var now = PartyNowUtc;
        return action switch
        {
            "invite" or "request" => (Array.BinarySearch(friendIds, target, StringComparer.Ordinal) >= 0 ? FriendPlayers : HasFreshPartyActivity ? ActivePlayers : null) is var invitees && (action == "invite" ? group.Members.Length < 5 && PartyInviteSeconds(target: target) == 0 : string.IsNullOrEmpty(group.Id)) && !(invitees is not null && invitees.Any(row => row.Id == target && row.Playing)) && FixedLobbyProtocol.PartyPlayerId(target).Length > 0 && target != player && !group.Members.Any(m => m.Id == target),
            "accept" or "decline" or "block" => group.Invitation is { } invite && invite.Id == offerId && invite.ExpiresUtc > now && (action != "block" || group.InviteBlockMinutes > 0),
            "approve" or "reject" => PartyLeader && group.Applications.Any(row => row.Id == offerId && row.PlayerId == target && row.ExpiresUtc > now),
            "transfer" or "kick" => HasTeam && PartyLeader && target != player && group.Members.Any(member => member.Id == target && (action == "kick" || member.Online)),
            "disband" => HasTeam && PartyLeader,
            "leave" => HasTeam,
            _ => false,
        };
    }
}

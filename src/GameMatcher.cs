/*
 * Keeps one player's lobby session in step with the matcher service: it reads the active-player
 * table and announcements, starts or abandons matches, obtains game-server connection details,
 * verifies Steam identity, and runs party commands. Most async paths capture gestureEpoch,
 * activeContextRevision, questTreeEpoch, the zone or the cancellation token before awaiting, and
 * compare them afterwards, so a reply that arrives after the context changed is dropped instead of
 * applied. Server rejections go through NoteFailure, which sets retry and lock deadlines measured
 * on the shared clock. Connection work is serialized by the connectionOperation semaphore and
 * re-checked against the current snapshot through CheckConnectionContext after each await.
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
    internal bool CompleteConnect(string id, bool accepted, bool retryableFailure, int retryAfterSeconds = 0)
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
    /// Custom accessors update the backing field ayn with a compare-and-swap loop. If another
    /// thread changed the delegate between the read and the swap, the loop retries against the
    /// newly seen value, so concurrent subscriptions are never lost.
    /// </summary>
    internal event Action MailboxScopeChanged
    {
        add { Action next = ayn; while (true) { var seen = Interlocked.CompareExchange(ref ayn, (Action)Delegate.Combine(next, value), next); if ((object)seen == next) break; next = seen; } }
        remove { Action next = ayn; while (true) { var seen = Interlocked.CompareExchange(ref ayn, (Action)Delegate.Remove(next, value), next); if ((object)seen == next) break; next = seen; } }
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
        await client.AcknowledgeAnnouncementAsync(version, cancellation);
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
    public async Task<MatcherReply> ActivePlayersAsync()
    {
        var reply = await client.ActiveAsync(cancellation);
        return reply;
    }
    sealed class ActiveAuthority
    {
        public string Workshop;
        public string Map;
    }
    public async Task<LauncherSteamAccount> ReadCommerceIdentityAsync()
    {
        // An authenticated, uncancelled session is required before Steam is queried at all.
        if (cancellation.IsCancellationRequested || !authenticated) throw new InvalidOperationException();
        try
        {
            var steam = await SteamGateway.CurrentAsync(cancellation);
            // The Steam account must exist, belong to this launcher's AppId, and match the session
            // identity; this throw is caught below and re-wrapped with the localized message.
            if (cancellation.IsCancellationRequested || steam is null || steam.AppId != LauncherPaths.AppId || !IdentityMatches()) throw new InvalidOperationException();
            return steam;
        }
        catch (Exception error)
        {
            // Cancellation keeps its original exception; every other failure becomes one
            // InvalidOperationException carrying the user-facing message.
            if (error is OperationCanceledException || cancellation.IsCancellationRequested) throw;
            throw new InvalidOperationException(L.T("无法确认 Steam 身份，请重启启动器后重试。"), error);
        }
    }
    public Task RefreshActiveAsync()
    {
        // Concurrent callers share the in-flight read rather than starting a second request.
        return activeTask is not null && !activeTask.IsCompleted ? activeTask : activeTask = ReadActiveCoreAsync();
    }
    async Task ReadActiveCoreAsync()
    {
        // The local map id is sampled before and after the request to catch a map switch during
        // the await; a value of -1 skips that side of the comparison.
        var before = LocalMapId();
        var installedRevision = ReadInstalledRevision();
        var reply = await ActivePlayersAsync();
        var after = LocalMapId();
        receivedAt = clock.Elapsed.TotalSeconds;
        // The reply is trusted only when nothing is busy, the workshop, installed revision and
        // rule revision all match, the local map agrees on both sides of the await, and the
        // identity still matches.
        var exact = reply.BusyAction.Length == 0 && reply.Workshop == Map && installedRevision == reply.WorkshopRevision && reply.RuleRevision == Snapshot?.Remote?.RuleRevision && (before == after || before == -1 || after == -1) && (before == -1 || reply.LocalMap == before) && (after == -1 || reply.LocalMap == after) && IdentityMatches();
        ActiveAuthorityVerified = exact;
        if (exact)
        {
            // Only a reply from an older epoch is dropped. A same-epoch reply is applied even when
            // its revision does not advance.
            var advanced = reply.AuthorityEpoch > authority.AuthorityEpoch || reply.AuthorityEpoch == authority.AuthorityEpoch && reply.AuthorityRevision > authority.AuthorityRevision;
            if (!advanced && reply.AuthorityEpoch != authority.AuthorityEpoch) return;
            rawAuthority = reply.Authority;
            authority = new Dictionary<string, FixedActivePlayer>();
            foreach (var row in reply.ActivePlayers) authority[row.Id] = row;
            // Rows where the player is playing, and the local player's own row, come first; the
            // rest are ordered by ordinal id.
            ActivePlayers = [.. authority.Values.OrderByDescending(row => row.Playing || row.Id == player).ThenBy(row => row.Id, StringComparer.Ordinal)];
            await ObserveAbandonedMatchAsync();
        }
        else ActivePlayers = [];
    }
    bool QuickMatchEligible => (ConnectionGuard is not { BlocksRooms: true } && !HasUnfinishedMatch && !PartyMatchingBusy && !ActiveMatch && !AbandonPending && Room is null && Regions.Any(r => r.Selectable));
    public bool CanQuickMatch => CanWrite && QuickMatchEligible;
    public async Task QuickMatchAsync()
    {
        // This is a non-retryable 409, so the UI treats it as a state change rather than a
        // transient error.
        if (!CanWrite || !QuickMatchEligible) throw new MatcherRequestException("MATCH_STATE_CHANGED", 409, false);
        // Passing null abandons the snapshot's current match, if any, before a new one is
        // requested.
        await AbandonMatchCoreAsync(null);
        await MatchAsync();
    }
    public Task AbandonAsync(string match)
    {
        return AbandonMatchCoreAsync(match);
    }
    async Task AbandonMatchCoreAsync(string match)
    {
        var token = cancellation;
        var gesture = gestureEpoch;
        var value = match ?? Snapshot?.Remote?.MatchId;
        // pendingAbandon makes repeated requests for the same match a no-op while one is in
        // flight.
        if (!CanWrite || value is null || pendingAbandon == value) return;
        pendingAbandon = value;
        try
        {
            await client.AbandonAsync(value, token);
            // If the session went offline or a new gesture started during the await, the snapshot
            // is left alone.
            if (!verifiedOnline || gestureEpoch != gesture) return;
            var first = queries == 0;
            // Before any query has run, the match is cleared locally by replacing the snapshot
            // with one that has no remote data; afterwards a routine refresh is queued instead.
            if (Snapshot.Remote?.MatchId == value) Snapshot = first ? new FixedLobbySnapshot(client.Zone, Snapshot.Zones, ChangingZone, Profile, null, Server, null) : Snapshot;
            if (!first) QueueRoutineRefresh(gesture, "MATCH_CHANGED");
        }
        finally { if (gestureEpoch == gesture && pendingAbandon == value) pendingAbandon = null; }
    }
    async Task ReleaseMatchForRoomEntryAsync(string match)
    {
        // Only acts when the match is the current one and the authority table shows the local
        // player as playing.
        if (match is null || Snapshot?.Remote?.MatchId != match || authority.Get(player) is not { Playing: true }) return;
        var token = cancellation;
        var gesture = gestureEpoch;
        var zone = client.Zone;
        await AbandonMatchCoreAsync(match);
        // Refreshes both the active table and the snapshot only if nothing changed during the
        // abandon: still online, same gesture, same zone and same cancellation state.
        if (verifiedOnline && gestureEpoch == gesture && client.Zone == zone && cancellation.IsCancellationRequested == token.IsCancellationRequested)
        {
            await RefreshActiveAsync();
            await RefreshAsync();
        }
    }
    async Task<ActiveAuthority> OwnedActiveMatch(string match, CancellationToken token, bool requireScope = true)
    {
        var gesture = gestureEpoch;
        if (!verifiedOnline) return null;
        // A revoked authorization is surfaced as cancellation, so callers stop rather than report
        // an error.
        if (await client.FindMatchAsync() is { AuthorizationRevoked: true } || token.IsCancellationRequested) throw new OperationCanceledException(token);
        var scope = LobbyConnectionGuard.MatchScope(match);
        // A scope is required unless requireScope is false; if the client already holds a scope, a
        // non-empty match scope must equal it.
        if (gesture != gestureEpoch || requireScope && scope is null || client.MatchScope is not null && scope is { Length: > 0 } && client.MatchScope != scope) throw new InvalidOperationException();
        var workshop = await client.MapForMatchAsync(match, token);
        // Without explicit map transfer the match map must be the session's Map, and a known local
        // map id (above 0) must equal the workshop's numeric id.
        if (gesture != gestureEpoch || workshop is null || !client.SupportsExplicitMapTransfer && workshop.IdString != Map || LocalMapId() is var local && local > 0 && local != workshop.NumericId) throw new InvalidOperationException();
        return new ActiveAuthority { Workshop = workshop.IdString, Map = workshop.File };
    }
    internal async Task DeliverConnectionAsync(string match, Action checkClient, Action<string, MatcherConnection, Action, CancellationToken> deliver)
    {
        // Allowed only while the connection guard blocks rooms for a match with a non-empty scope;
        // otherwise the caller gets a non-retryable 409.
        if (ConnectionGuard is not { BlocksRooms: true } || LobbyConnectionGuard.MatchScope(match) is not { Length: > 0 } || checkClient is null || deliver is null) throw new MatcherRequestException("CONNECTION_RETRY_REQUIRED", 409, false);
        // Only one connection operation runs at a time; the semaphore is released in the finally
        // block on every path.
        await connectionOperation.WaitAsync(cancellation);
        try
        {
            var data = CheckConnectionContext(match);
            var scope = LobbyConnectionGuard.MatchScope(data.MatchId, out var jobId);
            await client.UpdateWriteAuthoritiesAsync(data.ActorAuthority, data.DeliveryAuthority, data.SelectedServer?.Id, data.SelectedServer?.Url, scope, jobId);
            var connectGesture = gestureEpoch;
            var token = cancellation;
            var zone = client.Zone;
            var job = await client.EnsureDeliveryJobAsync(data.MatchId, scope, jobId, token);
            // The job is discarded if the gesture, token, session cancellation or zone changed
            // while it was being created.
            if (job is null || connectGesture != gestureEpoch || token.IsCancellationRequested || cancellation.IsCancellationRequested || client.Zone != zone) throw new OperationCanceledException(token);
            observedJob = job;
            checkClient();
            string ticket;
            try { ticket = await client.BeginConnectionAsync(job.JobId, token); }
            catch (MatcherRequestException error) when (error.Code == "AUTHORITY_STALE") { SetRecoveryStale("AUTHORITY_STALE"); authoritySynchronizing = true; observedJob = null; try { await client.RefreshWriteAuthorityAsync(data.MatchId, data.ActorAuthority); authorityFailure = 0; authoritySynchronizing = false; retryRefreshes = 0; authorityRetryAfter = 0; await RefreshAsync(); } catch { QueueRoutineRefresh(gestureEpoch, nameof(RefreshAsync)); } CheckConnectionContext(data.MatchId); GuardStale("AUTHORITY_STALE"); throw; }
            CheckConnectionContext(data.MatchId);
            if (checkClient is null) return;
            MatcherConnection connection;
            // Cancellation and non-matcher parse failures become a retryable 409; matcher errors
            // pass through unchanged.
            try { connection = MatcherConnection.ParseExact(await client.CompleteConnectionAsync(job.JobId, ticket, token), job, data); }
            catch (Exception error) { if (error is OperationCanceledException || token.IsCancellationRequested) throw new MatcherRequestException("CONNECTION_RETRY_REQUIRED", 409, true); if (error is MatcherRequestException) throw; throw new MatcherRequestException("CONNECTION_RETRY_REQUIRED", 409, true); }
            CheckConnectionContext(data.MatchId);
            if (checkClient is null) return;
            // checkClient is cleared after delivery, so it is handed over exactly once.
            deliver(connection.Address.OriginalString, connection, checkClient, cancellation);
            checkClient = null;
            // The client deadline is rewritten only if the guard still blocks this exact scope and
            // job.
            if (ConnectionGuard.Blocks(scope, jobId)) ConnectionGuard.RewriteClientDeadline(clock.Elapsed.TotalSeconds);
            ayp();
            aye();
        }
        finally { observedJob = null; connectionOperation.Release(); }
    }
    /// <summary>
    /// Returns the remote data or throws a non-retryable MATCH_STATE_CHANGED when there is no
    /// remote data, the match id is empty or different, the lobby is in maintenance, an abandon of
    /// this match is pending, or the match is not in a ready state.
    /// </summary>
    FixedLobbyData CheckConnectionContext(string match) => Snapshot?.Remote is not { } remote || string.IsNullOrEmpty(match) || remote.MatchId != match || remote.Maintenance || pendingAbandon == match || !MatcherConnection.IsReadyState(remote.MatchState) ? throw new MatcherRequestException("MATCH_STATE_CHANGED", 409, false) : remote;
    public async Task<MatcherConnection> ConnectionAsync(string match, CancellationToken token)
    {
        await connectionOperation.WaitAsync(token);
        try
        {
            var data = CheckConnectionContext(match);
            var scope = LobbyConnectionGuard.MatchScope(data.MatchId, out var jobId);
            await client.UpdateWriteAuthoritiesAsync(data.ActorAuthority, data.DeliveryAuthority, data.SelectedServer?.Id, data.SelectedServer?.Url, scope, jobId);
            // token2 keeps the caller's original token because LongRunningToken may replace token
            // through its ref parameter.
            var token2 = token;
            // When LongRunningToken returns false, no delivery job is made and the plain
            // connection request at the end is used.
            var job = LongRunningToken(ref token) ? await client.EnsureDeliveryJobAsync(data.MatchId, scope, jobId, token2) : null;
            if (job is not null)
            {
                observedJob = job;
                string ticket;
                try { ticket = await client.BeginConnectionAsync(job.JobId, token); }
                catch (Exception error)
                {
                    MatcherRequestException failure = error as MatcherRequestException;
                    if (failure?.Code == "AUTHORITY_STALE")
                    {
                        SetRecoveryStale("AUTHORITY_STALE");
                        authoritySynchronizing = true;
                        observedJob = null;
                        // This path mirrors DeliverConnectionAsync: re-sync the authority, reset
                        // the counters, then refresh, falling back to a queued refresh.
                        try { await client.RefreshWriteAuthorityAsync(data.MatchId); authorityFailure = 0; authoritySynchronizing = false; retryRefreshes = 0; authorityRetryAfter = 0; await RefreshAsync(); }
                        catch { QueueRoutineRefresh(gestureEpoch, nameof(RefreshAsync)); }
                        CheckConnectionContext(data.MatchId);
                        GuardStale("AUTHORITY_STALE");
                    }
                    // Every failure from starting the connection is rethrown after any
                    // stale-authority recovery.
                    throw;
                }
                CheckConnectionContext(data.MatchId);
                MatcherConnection connection;
                try { connection = MatcherConnection.ParseExact(await client.CompleteConnectionAsync(job.JobId, ticket, token), job, data); }
                catch (Exception error)
                {
                    if (error is OperationCanceledException || token.IsCancellationRequested) throw new MatcherRequestException("CONNECTION_RETRY_REQUIRED", 409, true);
                    if (error is MatcherRequestException) throw;
                    throw new MatcherRequestException("CONNECTION_RETRY_REQUIRED", 409, true);
                }
                observedJob = null;
                CheckConnectionContext(data.MatchId);
                ayp();
                aye();
                return connection;
            }
            return await client.ConnectionAsync(data.MatchId, token);
        }
        finally { observedJob = null; connectionOperation.Release(); }
    }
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
    async Task<MatcherReply> ReadVerifiedPartySessionAsync(int revision)
    {
        var reply = (await client.ActiveAsync(cancellation)).Verified(out var evidence);
        // Verification requires evidence that is both server-verified and Steam-proven, with a
        // non-empty id token.
        if (evidence is not { ServerVerified: true, SteamProven: true } || evidence.IdToken.Length == 0) throw new InvalidOperationException(L.T("无法确认 Steam 登录，请重启启动器后重试。"));
        if (revision != activeContextRevision || cancellation.IsCancellationRequested) throw new InvalidOperationException();
        LobbyAuthority pending;
        // A failed commit clears the session, because part of the authority may already be
        // invalid.
        try { pending = evidence.CommitVerified(); }
        catch (Exception error) when (error is not OperationCanceledException) { client.ClearSession(); authenticated = false; throw new InvalidOperationException(L.T("无法确认 Steam 登录，请重启启动器后重试。")); }
        // The revision is checked again after the commit; a context change here also ends the
        // session.
        if (revision != activeContextRevision || cancellation.IsCancellationRequested) { client.ClearSession(); authenticated = false; throw new InvalidOperationException(); }
        pending.ApplyTo(authorityBase);
        rawAuthority = reply.Authority;
        authority = new Dictionary<string, FixedActivePlayer>();
        foreach (var row in reply.ActivePlayers) authority[row.Id] = row;
        var item = Snapshot;
        // Snapshot stays null while the stored snapshot is reparsed against the new authority. On
        // failure, raw state is restored and saved before throwing.
        Snapshot = null;
        if (ReparseSnapshot(item) is not { } next) { ApplyRawState(); Save(); throw new InvalidOperationException(); }
        // Read progress never goes backwards: the remembered version becomes the larger of the
        // local value and the server's read version.
        seenAnnouncements[item.Remote.Zone] = Math.Max(seenAnnouncements.TryGetValue(item.Remote.Zone, out var seen) ? seen : 0, next.Remote.AnnouncementReadVersion);
        ApplyRawState();
        Save();
        ObservePresence(next.Remote.Presence);
        NotePresencePace();
        Snapshot = new FixedLobbySnapshot(next.Remote.Zone, next.Remote.Zones, next.Remote.ScheduledMaintenance, next.Profile, next.Remote, next.Server, next.Sha);
        steamPartySessionVerified = true;
        return reply;
    }
    public Task VerifyPartySteamAsync()
    {
        if (partyVerificationTask is not null && !partyVerificationTask.IsCompleted) return partyVerificationTask;
        return CanVerifyPartySteam ? partyVerificationTask = VerifyPartySteamCoreAsync() : Task.FromResult(false);
    }
    async Task VerifyPartySteamCoreAsync()
    {
        VerifyingPartySteam = true;
        PartyVerificationStatus = L.T("正在恢复队伍连接。");
        var revision = activeContextRevision;
        try
        {
            var reply = await ReadVerifiedPartySessionAsync(revision);
            if (revision != activeContextRevision) return;
            // While the connection guard blocks rooms, installing a snapshot is refused as a stale
            // write.
            if (ConnectionGuard is { BlocksRooms: true }) throw new LobbyWriteStaleException("SERVER_VALIDATION_PENDING");
            if (!authenticated || authority is null || Host is null || Repository is null || Server is null || Sha is null || Snapshot is null) throw new InvalidOperationException();
            await InstallScopedSnapshotAsync(null, cancellation, true);
            if (revision != activeContextRevision) return;
            if (verifiedOnline) HttpAvailableAsync();
            ayp();
            PartyVerificationStatus = L.T("队伍连接已恢复。");
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            steamPartySessionVerified = false;
            // Every failure shows the same localized Steam message, and the next automatic attempt
            // waits 30 minutes.
            PartyVerificationStatus = error is InvalidOperationException && error.Message == L.T("无法确认 Steam 登录，请重启启动器后重试。") ? error.Message : L.T("无法确认 Steam 登录，请重启启动器后重试。");
            nextPartyVerification = clock.Elapsed.TotalSeconds + 1800;
        }
        finally { if (revision == activeContextRevision) VerifyingPartySteam = false; }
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
    public async Task<bool> PartyCommandAsync(string action, string target = null, string offerId = null, Func<bool> targetIsCurrent = null)
    {
        // This text is published by the finally block on every exit; only matcher errors outside
        // the party-ended codes replace it with PartyError text.
        var issue = L.T("队伍状态刚刚更新，请重新确认。");
        if (!CanPartyAction(action, target, offerId))
        {
            SetPartyIssue(issue);
            return false;
        }
        var boundJob = observedJob;
        // observedJob and questTreeEpoch are captured so that changes made during the awaits can
        // be detected afterwards.
        var operationEpoch = questTreeEpoch;
        try
        {
            switch (action)
            {
                case "invite" or "request":
                    // A parseable party player id is sent directly; otherwise the target is sent
                    // as a client ticket.
                    await client.InvitePartyAsync(FixedLobbyProtocol.PartyPlayerId(target, out var network) is { Length: > 0 } path ? path : client.Ticket(target), cancellation);
                    break;
                case "accept":
                case "decline":
                case "block":
                    await client.RespondPartyAsync(offerId, action, cancellation);
                    // A decline without a callback returns false; with a callback, the command
                    // returns false once the target is no longer current.
                    if (action == "decline" && targetIsCurrent is null || targetIsCurrent is not null && !targetIsCurrent()) return false;
                    break;
                case "approve":
                    // A public room is created only when seats are needed, they fit the open
                    // capacity, server time is known, and the pacing check on
                    // PartyRoomLimitUntilUtc passes.
                    var capacity = PartySeatsNeeded(Room) is > 0 and var seat && seat <= Room?.Summary.Capacity - Room?.Summary.Players && Snapshot.Remote.ServerTimeUtc is { } now && !(bool)DeliveryRedirectInformsJoin(JsonClient.PaceWaitSeconds(now, DateTime.SpecifyKind(Snapshot.Remote.PartyRoomLimitUntilUtc, DateTimeKind.Utc)));
                    var room = capacity ? await client.CreateRoomAsync(Room.Zone, Room.Map, null, null, "PUBLIC", "", boundJob, cancellation) : null;
                    await client.RespondPartyAsync(offerId, action, cancellation, roomToken: room?.Token, roomSecret: room?.Secret);
                    await PollPartyAsync(cancellation);
                    // The command stops early as done when the context moved, a job appeared, the
                    // party lost its id, or the target did not join.
                    if (questTreeEpoch != operationEpoch || observedJob is { } || Party?.Id.Length == 0 || !(Party?.Members.Any(member => member.Id == target) ?? false)) return true;
                    if (capacity)
                    {
                        // After room creation the snapshot is flagged as an integrity conflict and
                        // the room scope is invalidated, so that state is rebuilt.
                        Snapshot = Snapshot with { Remote = Snapshot.Remote with { IntegrityConflict = true } };
                        DispatchInvalidateRoomScope();
                        Rebind();
                        return true;
                    }
                    RefreshAsync();
                    break;
                case "reject":
                    await client.RespondPartyAsync(offerId, action, cancellation);
                    break;
                case "transfer":
                    await client.TransferPartyAsync(target, cancellation);
                    break;
                case "kick":
                    await client.KickPartyAsync(target, cancellation);
                    break;
                case "disband":
                    await client.DisbandPartyAsync(cancellation);
                    break;
                case "leave":
                    await client.LeavePartyAsync(cancellation);
                    break;
            }
            if (questTreeEpoch != operationEpoch) return true;
            await PollPartyAsync(cancellation);
            if (questTreeEpoch != operationEpoch) return true;
            RefreshAsync();
            return true;
        }
        catch (MatcherRequestException error)
        {
            // These codes mean the party changed underneath the command; it still counts as done
            // after re-polling.
            if (error.Code is "PARTY_GONE" or "PARTY_ROLE" or "PARTY_ENDED")
            {
                if (questTreeEpoch != operationEpoch) return true;
                await PollPartyAsync(cancellation);
                if (questTreeEpoch == operationEpoch) _ = RefreshAsync();
                return true;
            }
            // A rate-limited block is remembered locally for the party's block duration, so
            // PartyInviteSeconds delays invites to that target.
            if (action == "block" && error.Code == "RATE_LIMITED") blockedInvites[target] = PartyNowUtc.AddMinutes(Snapshot.Remote.Party.InviteBlockMinutes);
            issue = PartyError(error);
            return false;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Other failures count as done only when the client reports an invalidated taint race
            // or the context moved; cancellation exceptions propagate.
            if (client.IsInvalidatedTaintRace(error) || cancellation.IsCancellationRequested || questTreeEpoch != operationEpoch) return true;
            return false;
        }
        finally { SetPartyIssue(issue); ayp(); }
    }
}

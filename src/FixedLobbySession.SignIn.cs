/*
 * Refreshes friends' lobby activity, signs in to the matchmaking client and checks whether the
 * installed map is current, all on async paths that a newer refresh, a zone change or closing can
 * overtake. After each await, identity is checked again, and friend refreshes also recheck epoch,
 * zone and IsClosed, so a stale run returns without writing shared fields. Friend timing is kept
 * in seconds on the shared clock: nextFriendActivity schedules the next attempt and
 * friendActivityValidUntil marks when friendPlayers expires.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SelreRa
{
    public sealed partial class FixedLobbySession : IDisposable
    {
        /// <summary>
        /// A caller that bumps friendActivityEpoch or changes zone makes an in-flight run return
        /// without touching any friend field.
        /// </summary>
        async Task ReadFriendActivityAsync(int epoch, string[] ids, string zone, bool matchmaking)
        {
            try
            {
                var players = new List<FixedActivePlayer>();
                // Ids go out in batches of 300: 650 ids give requests at offsets 0, 300 and 600,
                // the last with 50 ids. An empty array skips the loop and publishes an empty list.
                for (int offset = 0; offset < ids.Length; offset += MatcherClient.MaxFriendBatch)
                {
                    await CheckIdentity();
                    if (epoch != friendActivityEpoch || client.Zone != zone || IsClosed)
                        return;
                    var batch = ids.Skip(offset).Take(MatcherClient.MaxFriendBatch).ToArray();
                    var reply = await client.FriendActivityAsync(batch, matchmaking, cancellation);
                    players.AddRange(FixedLobbyProtocol.ParseFriendActivity(reply.Data, batch, matchmaking));
                }
                await CheckIdentity();
                if (epoch != friendActivityEpoch || client.Zone != zone || IsClosed)
                    return;
                // Players are published only after every batch succeeds; a failing batch discards
                // the players gathered so far.
                friendPlayers = players.ToArray();
                friendEndpointMissing = false;
                friendActivityValidUntil = nextFriendActivity = clock.Elapsed.TotalSeconds + 15.0;
            }
            catch (MatcherRequestException exception)
            {
                if (epoch != friendActivityEpoch || client.Zone != zone || IsClosed)
                    return;
                friendPlayers = null;
                friendActivityValidUntil = 0;
                // A 404 marks the endpoint missing and waits 300 seconds before the next try;
                // other request failures wait 15.
                friendEndpointMissing = exception.Status == 404;
                double delay = friendEndpointMissing ? 300 : 15;
                if (exception.Status == 429)
                {
                    // A 429 overrides that delay with a positive RetryAfterSeconds, else 15, and
                    // records the same deadline in friendRateLimitedUntil.
                    delay = exception.RetryAfterSeconds > 0 ? exception.RetryAfterSeconds : 15;
                    friendRateLimitedUntil = clock.Elapsed.TotalSeconds + delay;
                }
                nextFriendActivity = clock.Elapsed.TotalSeconds + delay;
            }
            catch (OperationCanceledException)
            {
                // Only the current run resets friend state, so an outdated cancellation cannot
                // clear a newer refresh.
                if (epoch == friendActivityEpoch)
                    ResetFriendActivity();
            }
            catch (InvalidOperationException)
            {
                // This exception is swallowed only once the session is closed.
                if (!IsClosed) throw;
            }
        }

        async Task AuthenticateCore(int? knownRevision)
        {
            RequireIdentity();
            // A supplied revision skips the worker-thread read, which is cancelled with the
            // session lifetime.
            int revision = knownRevision.HasValue
                ? knownRevision.GetValueOrDefault()
                : await Task.Run<int>(ReadInstalledRevision, lifetime.Token);
            RequireIdentity();
            // Feeds and friend activity are cleared so nothing fetched under the earlier sign-in
            // survives it.
            InvalidateZoneFeeds();
            ResetFriendActivity();
            if (steamPartySessionVerified)
            {
                try
                {
                    client.UseVerifiedSession(await ReadVerifiedPartySessionAsync(revision), player);
                }
                catch (Exception exception)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Only these failure types fall back to ordinary authentication; cancellation
                    // and anything else propagate.
                    if (!(exception is MatcherRequestException) && !(exception is TimeoutException) &&
                        !(exception is InvalidOperationException) && !(exception is IOException) &&
                        !(exception is Win32Exception))
                        throw;
                    steamPartySessionVerified = false;
                    Log.Info("lobby", "party_steam_session_renewal_failed", exception.GetType().Name);
                }
            }
            if (!steamPartySessionVerified)
            {
                RequireIdentity();
                await client.AuthenticateAsync(Account.AccountId, Account.PersonaName, L.Current, revision, lifetime.Token);
            }
            RequireIdentity();
            // These are set last, so a sign-in that fails leaves the previous authentication state
            // unchanged.
            authenticatedRevision = revision;
            authenticated = true;
            Log.Info("lobby", "authenticated", "endpoint=" + client.Endpoint + "; installedRevision=" + revision);
        }

        async Task EnsureLaunchIdentityAsync()
        {
            lifetime.Token.ThrowIfCancellationRequested();
            bool matches = await Task.Run<bool>(IdentityMatches).ConfigureAwait(false);
            if (!matches)
            {
                // Cancelling lifetime stops every operation using its token before the error is
                // raised.
                lifetime.Cancel();
                throw new InvalidOperationException(L.T("当前 Steam 账号或登录会话已变化，已停止本次启动。请确认主页账号后重新启动。"));
            }
        }

        async Task WatchMapFreshnessAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // The delay starts before the check, so checks begin about every 30 seconds
                    // unless a check itself runs longer.
                    var delay = Task.Delay(TimeSpan.FromSeconds(30), token);
                    await CheckMapFreshnessAsync();
                    await delay;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation of this token ends the watch quietly; other cancellations
                // propagate.
                if (!token.IsCancellationRequested) throw;
            }
        }

        async Task ProbeMapFreshnessAsync(Func<CancellationToken, LobbyMapFreshness> probe, CancellationToken token)
        {
            PublishMapFreshness(LobbyMapFreshness.Checking);
            var freshness = LobbyMapFreshness.Unknown;
            int revision = 0;
            try
            {
                freshness = await Task.Run<LobbyMapFreshness>(() =>
                {
                    // Identity is checked before and after the probe; a change in between yields
                    // Unknown even when the probe succeeded.
                    if (!IdentityMatches())
                        return LobbyMapFreshness.Unknown;
                    var result = probe(token);
                    token.ThrowIfCancellationRequested();
                    if (result == LobbyMapFreshness.Current)
                        revision = ReadInstalledRevision();
                    if (!IdentityMatches())
                        return LobbyMapFreshness.Unknown;
                    return result;
                }, token);
            }
            catch (Exception exception)
            {
                // Any failure leaves freshness Unknown; it is logged unless the token was
                // cancelled.
                if (!token.IsCancellationRequested)
                    Log.Info("lobby", "map_freshness_unavailable", exception.GetType().Name);
            }
            if (IsClosed) return;
            // observedMapRevision is 0 unless the map was found Current.
            observedMapRevision = freshness == LobbyMapFreshness.Current ? revision : 0;
            PublishMapFreshness(freshness);
        }
    }
}

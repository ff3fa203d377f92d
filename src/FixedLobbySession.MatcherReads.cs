/*
 * Wraps the lobby's matchmaking calls, each preceded and sometimes followed by CheckIdentity.
 * Connection observations run fire-and-forget and always hand their outcome and a retry delay to
 * connectionObservations. Announcement reads record the highest seen version per zone.
 * Active-player sync uses activeZoneEpoch to drop results that arrive after a zone change, and
 * schedules its next run through nextActive.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace SelreRa
{
    public sealed partial class FixedLobbySession : IDisposable
    {
        /// <summary>
        /// Being async void, it catches every exception itself. The finally block reports to
        /// connectionObservations even on an early return, with success false and a 10-second
        /// retry.
        /// </summary>
        private async void SendConnectionObservationAsync(string match, bool positive)
        {
            bool success = false;
            double retryAfter = 10;
            try
            {
                await CheckIdentity().ConfigureAwait(false);
                FixedLobbyData remote = Snapshot == null ? null : Snapshot.Remote;
                // Skips the report when there is no remote data, the match has changed, a
                // connection test is running or no guard is set.
                if (remote == null || remote.MatchId != match || remote.MatchConnectionTest || remote.ConnectionGuard == null) return;
                await client.ConnectionObservationAsync(match, positive, lifetime.Token).ConfigureAwait(false);
                await CheckIdentity().ConfigureAwait(false);
                success = true;
            }
            catch (OperationCanceledException) { }
            catch (MatcherRequestException ex)
            {
                // A 404 or 405 backs off 120 seconds. Otherwise the server's retry-after applies
                // with a 10-second floor, so 3 gives 10 and 30 stays 30.
                retryAfter = ex.Status == 404 || ex.Status == 405 ? 120 : Math.Max(10, ex.RetryAfterSeconds);
                Log.Info("lobby", "connection_observation_unavailable", "HTTP " + ex.Status);
            }
            catch (Exception ex) { Log.Info("lobby", "connection_observation_unavailable", ex.GetType().Name); }
            finally { connectionObservations.Complete(match, positive, success, clock.Elapsed.TotalSeconds, retryAfter); }
        }

        private async Task FetchAnnouncementAsync(int version, string scope, Func<bool> active)
        {
            await CheckIdentity();
            // Cancels when the mailbox scope changed, the caller's active() check fails or a newer
            // announcement version has arrived.
            if (scope == null || scope != MailboxScope || !active() || Snapshot.Remote.AnnouncementVersion != version)
                throw new OperationCanceledException();
            if (!AnnouncementUnread) return;
            // The zone is captured before the awaited read, so the mark goes to the zone the read
            // was issued for.
            string zone = client.Zone;
            await client.ReadAnnouncementAsync(version, cancellation);
            // If the scope changed during the read, the version is not recorded.
            if (scope != MailboxScope) return;
            int current;
            seenAnnouncements.TryGetValue(zone, out current);
            // An unknown zone starts from 0. Max stops a late, older read from lowering the seen
            // version.
            seenAnnouncements[zone] = Math.Max(current, version);
        }

        private async Task<MatcherPlayerConnectionStatus> ReadMatchEntryCoreAsync(string id)
        {
            // Returns null when there is no unfinished match or the id is not the current match.
            if (!HasUnfinishedMatch || Snapshot.Remote.MatchId != id) return null;
            var token = lifetime.Token;
            await CheckIdentity().ConfigureAwait(false);
            var result = await client.ReadMatchConnectionAsync(id, token).ConfigureAwait(false);
            await CheckIdentity().ConfigureAwait(false);
            return result;
        }

        private async Task<MatcherReply> ActivePlayersAsync()
        {
            await CheckIdentity();
            return await client.ActivePlayersAsync(lifetime.Token);
        }

        public async Task<LauncherSteamAccount> ReadCommerceIdentityAsync()
        {
            await CheckIdentity();
            return LaunchAccountGuard.Copy(Account);
        }

        private async Task ReadActiveCoreAsync()
        {
            int epoch = activeZoneEpoch;
            // Scheduled before the request, so failures that set no other delay retry after 15
            // seconds.
            nextActive = DateTime.UtcNow.AddSeconds(15);
            try
            {
                MatcherReply reply = await ActivePlayersAsync();
                if (epoch != activeZoneEpoch || IsClosed) return;
                ActivePlayers = FixedLobbyProtocol.ParseActivePlayers(reply.Data);
                activePlayersValidUntil = clock.Elapsed.TotalSeconds + 15;
                // Players in the playing group are counted as playing and the rest as waiting.
                Log.Info("lobby", "active_players_sync", "waiting=" + ActivePlayers.Count(p => !p.Playing)
                    + "; playing=" + ActivePlayers.Count(p => p.Playing)
                    + "; selfListed=" + ActivePlayers.Any(p => p.Id == player));
            }
            catch (MatcherRequestException ex)
            {
                if (epoch != activeZoneEpoch) return;
                activePlayersValidUntil = 0;
                if (ex.Status == 404)
                {
                    // A 404 clears the list and backs off five minutes.
                    ActivePlayers = null;
                    nextActive = DateTime.UtcNow.AddMinutes(5);
                }
                else if (ex.Status == 429)
                {
                    // The delay is clamped to 1–60 seconds, so 0 gives 1 and 120 gives 60.
                    nextActive = DateTime.UtcNow.AddSeconds(Math.Min(60, Math.Max(1, ex.RetryAfterSeconds)));
                }
                else
                {
                    Log.Info("lobby", "active_players_unavailable", ex.Code);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation invalidates the list only if the zone is unchanged.
                if (epoch == activeZoneEpoch) activePlayersValidUntil = 0;
            }
        }

    }
}

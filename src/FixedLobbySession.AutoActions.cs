/*
 * Runs the lobby's background actions: measuring and reporting server latency, accepting a ready
 * check, starting a full room once, and switching zones. Most actions call RefreshAsync first and
 * then check their guards again, because the refresh can change the room. Ping work stops when
 * lifetime's token is cancelled. Changed and PingsUpdated tell listeners when state has moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SelreRa {
    public sealed partial class FixedLobbySession : IDisposable {
        async Task MeasurePingsAsync() {
            try {
                var servers = Servers.Where(CanMeasurePing).ToArray();
                if (servers.Length == 0) return;
                // At most four HTTP pings run at once; each waits for a slot and releases it in
                // finally, even when the request fails.
                using (var slots = new SemaphoreSlim(4)) {
                    await Task.WhenAll(servers.Select(async delegate(MatcherServer node) {
                        await slots.WaitAsync(lifetime.Token);
                        try {
                            node.PingMs = await MatcherClient.MeasureHttpAsync(node.PingUrl, lifetime.Token);
                            node.PingAt = DateTime.UtcNow;
                        } finally { slots.Release(); }
                    }));
                }
                // Reporting is skipped if the session was disposed during the pings or
                // UdpProbeEnabled is set; only servers passing IsReportablePing are sent, keyed by
                // PingKey.
                if (disposed || UdpProbeEnabled) return;
                await CheckIdentity();
                var pings = servers.Where(IsReportablePing).ToDictionary(PingKey, PingValue);
                if (pings.Count > 0) await client.ReportPingsAsync(pings, lifetime.Token);
                if (PingsUpdated != null) PingsUpdated();
            } catch (OperationCanceledException) {
            } catch (Exception exception) {
                // Failures are logged, not thrown: a MatcherRequestException logs its Code and any
                // other exception its type name, while cancellation is ignored silently.
                Log.Info("lobby", "ping_unavailable", exception is MatcherRequestException ? ((MatcherRequestException)exception).Code : exception.GetType().Name);
            }
        }
        public async Task AutoStartFullRoomAsync() {
            if (!CanAutoStartFullRoom) return;
            // fullStartPending stays true until the finally block, covering both the refresh and
            // the start command.
            fullStartPending = true;
            var roomId = Room.Summary.Id;
            try {
                await RefreshAsync();
                // The room may have changed during the refresh; recording FullStartKey in
                // fullStartAttempt makes a later call with the same key return without sending
                // start again.
                if (!CanWrite || !FullStartContext || Room.Summary.Id != roomId || fullStartAttempt == FullStartKey) return;
                fullStartAttempt = FullStartKey;
                Log.Info("lobby", "full_room_start", "Owner confirmed a full roster in an open room; submitting one preparation request.");
                await CommandCoreAsync(Room, "start", null, true, null);
            } finally { fullStartPending = false; }
        }
        async Task AutoReadyAsync() {
            if (!CanAutoReady) return;
            await RefreshAsync();
            // Checked again because the refresh may have ended the ready check.
            if (!CanAutoReady) return;
            await CommandAsync(Room, "ready", new Dictionary<string, object> {
                { "readyCheckId", Room.ReadyCheckId },
                { "accept", true }
            });
        }
        public async Task ChangeZoneAsync(string zone) {
            if (!CanWrite || ActiveMatch ||
                !Snapshot.Remote.Zones.Any(delegate(FixedLobbyZone z) { return z.Id == zone; }) ||
                client.Zone == zone) return;
            StopBackgroundSync();
            ResetFriendActivity();
            // Active-player state, catalog timing and server lists are reset so nothing from the
            // previous zone carries over; MinValue makes the next fetch due at once.
            activeZoneEpoch++;
            activeTask = null;
            ActivePlayers = null;
            nextActive = DateTime.MinValue;
            activePlayersValidUntil = 0;
            client.Zone = zone;
            nextCatalog = DateTime.MinValue;
            Regions = new MatcherRegion[0];
            Servers = new MatcherServer[0];
            ServersSupported = false;
            ZoneFeed cached;
            lock (zoneFeeds) zoneFeeds.TryGetValue(zone, out cached);
            ChangingZone = true;
            if (Changed != null) Changed();
            try {
                if (cached != null) {
                    // The cached snapshot takes the current Party before it is applied, and the
                    // refresh below then replaces the cached view.
                    cached.Snapshot.Remote.Party = Party;
                    ApplySnapshot(cached.Snapshot, cached.Received, false);
                    Log.Info("lobby", "zone_selected", "cached=True; zone=" + zone);
                }
                await RefreshAsync();
            } finally {
                // ChangingZone is cleared and Changed raised even if the refresh throws.
                ChangingZone = false;
                if (Changed != null) Changed();
            }
        }
    }
}

/*
 * Runs the session's match actions against the matcher service. Each public action checks session
 * flags, calls BeginWrite, checks identity, sends the request, re-reads state with Read, and
 * clears Busy when it finishes. Before an abandon is sent, the server's own record must confirm
 * the match. The match id of that abandon is then kept in pendingAbandon so
 * ReleaseMatchForRoomEntryAsync can wait for it. Connection delivery runs the caller's callback on
 * a worker thread and passes it a recheck action.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SelreRa;

namespace SelreRa {
    public sealed partial class FixedLobbySession : IDisposable {
        public async Task QuickMatchAsync() {
            if (!CanQuickMatch) return;
            // Zone and party id are captured before BeginWrite so the guard after it can reject
            // the request if either changed in between.
            string startZone = client.Zone; string observedTeam = HasTeam ? Party.Id : null;
            BeginWrite(false);
            try {
                // ownQuick and activeFlow are set before the request, so the failure paths clear
                // them only when no room and no unfinished match resulted.
                if (!LobbyWritable || !QuickMatchEligible || client.Zone != startZone || (HasTeam ? Party.Id : null) != observedTeam) throw new InvalidOperationException(L.T("房间状态已变化，请刷新后重试。")); await CheckIdentity(); ownQuick = true; activeFlow = true;
                // The call counts as successful only when the reply status is "joined".
                await ExecuteWithPartyGatewayRecoveryAsync(async()=>(await client.QuickMatchAsync(lifetime.Token)).Data.TryGetValue("status",out var status)&&status as string=="joined","quick-match");
                await Read();
            } catch (MatcherRequestException ex) { bool prior=Uncertain; NoteFailure(ex,null,false); Uncertain|=prior; if(Room==null && !HasUnfinishedMatch){ownQuick=false;activeFlow=false;} throw; }
            catch { if(Room==null && !HasUnfinishedMatch){ownQuick=false;activeFlow=false;} throw; }
            finally { Busy=false; }
        }
        public async Task AbandonMatchAsync(string match) {
            // Returns silently if the id is empty or differs from the snapshot's remote match.
            if (!CanAbandonMatch || Snapshot.Remote.MatchId != match || string.IsNullOrEmpty(match)) return;
            BeginWrite(false);
            try { await CheckIdentity(); await AbandonMatchCoreAsync(match); }
            finally { Busy = false; }
        }
        public async Task AbandonMatchCoreAsync(string match) {
            ActiveAuthority active=await OwnedActiveMatch(match,lifetime.Token,false);
            if(active==null){ await Read(); return; }
            // Re-reads the match itself and sends no abandon unless its state is still ongoing.
            // Identity is checked again just before the write.
            MatcherReply current=await client.MatchAsync(match,lifetime.Token); MatcherConnection.RequireIdentity(current,match,player); object state; if(!current.Data.TryGetValue("state",out state)||!OngoingMatchState(state as string)){ await Read(); return; } await CheckIdentity();
            // If the abandon's outcome is unknown, the match is still recorded as pending and
            // Uncertain is set before rethrowing.
            try { await client.AbandonMatchAsync(match,lifetime.Token); }
            catch(MatcherRequestException exception) { if(exception.WriteOutcomeUnknown){pendingAbandon=match;Uncertain=true;} throw; }
            // Uncertain stays true while Read runs, and remains set if Read throws.
            pendingAbandon=match; activeFlow=false; Uncertain=true; await Read(); Uncertain=false;
        }
        async Task ReleaseMatchForRoomEntryAsync(string match) {
            if (HasUnfinishedMatch && Snapshot.Remote.MatchId == match && !AbandonPending) await AbandonMatchCoreAsync(match); var sw=Stopwatch.StartNew();
            // Polls every 400 ms for at most about 6 seconds, roughly 15 reads. Stops early once
            // the abandon is no longer pending or the snapshot's match changes.
            while (AbandonPending && Snapshot.Remote.MatchId==match && sw.Elapsed<TimeSpan.FromSeconds(6)) { WatchdogReprobeRequested?.Invoke(); await Task.Delay(400,lifetime.Token); await Read(); }
            if (HasUnfinishedMatch) throw new InvalidOperationException(L.T("正在读取服务器状态，请勿重复提交。"));
        }
        async Task<ActiveAuthority> OwnedActiveMatch(string match,CancellationToken token,bool requireScope) {
            MatcherReply me=await client.MeAsync(token); IDictionary<string,object> data=me.Data;
            object value;
            // A different player id means the account changed, so this raises a 401-coded error.
            if(!data.TryGetValue("playerId",out value)||value as string!=player) throw new MatcherRequestException("LOCAL_ACCOUNT_CHANGED",401,false,0,null);
            if(!data.TryGetValue("activeMatch",out value)||value==null)return null;
            IDictionary<string,object> active=value as IDictionary<string,object>;
            if(active==null||!active.TryGetValue("matchId",out value)||value as string!=match||!active.TryGetValue("state",out value)||!OngoingMatchState(value as string)) return null;
            string map=active.TryGetValue("map",out value)?value as string:null;
            string workshop=active.TryGetValue("workshopId",out value)?value as string:null;
            // An empty workshop id falls back to the client's own.
            if(string.IsNullOrEmpty(workshop)) workshop=client.WorkshopId;
            if(requireScope&&!MatcherConnection.ValidScope(workshop,map)) throw new MatcherRequestException("INVALID_RESPONSE",200,false,0,null);
            return new ActiveAuthority{Workshop=workshop,Map=map};
        }
        /// <summary>
        /// The deliver callback gets an action that synchronously rechecks identity, connection
        /// context, client and cancellation.
        /// </summary>
        public async Task DeliverConnectionAsync(string match,Action checkClient,Action<string,MatcherConnection,Action,CancellationToken> deliver){var token=lifetime.Token;var target=await ConnectionAsync(match,token).ConfigureAwait(false);await CheckIdentity().ConfigureAwait(false);CheckConnectionContext(match);checkClient();connectionObservations.Attempt(match,clock.Elapsed.TotalSeconds);TickConnectionObservation();await Task.Run(()=>{deliver(Account.ClientPath,target,()=>{CheckIdentity().GetAwaiter().GetResult();CheckConnectionContext(match);checkClient();token.ThrowIfCancellationRequested();},token);},token).ConfigureAwait(false);}
    }
}

/*
 * Drives FixedLobbySession end to end against a LobbyMatcherServer on loopback. xUnit builds a new
 * instance for each test, so each test gets its own server and its own list of sessions. SignIn
 * creates a session for an account id and refreshes it once. MatchAsync takes two signed-in
 * players through join, start and ready-check to a match. A session only sees changes made by
 * another player after its own RefreshAsync, so the tests refresh before every such read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelreRa.Stubs;
using Xunit;

namespace SelreRa.Tests
{
    public class LobbyTests : IDisposable
    {
        /// <summary>
        /// Hands the session one fixed account for any selected client and persona flag, so sign-in
        /// needs no real client on disk.
        /// </summary>
        sealed class Accounts : ILauncherSteamAccounts
        {
            readonly LauncherSteamAccount account;
            public Accounts(LauncherSteamAccount account) { this.account = account; }
            public LauncherSteamAccount Read(string selectedClient, bool includePersona) { return account; }
        }

        /// <summary>
        /// One server for the whole test; every session SignIn makes points at its BaseAddress. The
        /// cast is needed because Start returns the base LoopbackServer type.
        /// </summary>
        readonly LobbyMatcherServer server = (LobbyMatcherServer)new LobbyMatcherServer().Start();
        readonly List<FixedLobbySession> sessions = new List<FixedLobbySession>();

        /// <summary>
        /// Disposes every session SignIn recorded, then the server they talk to.
        /// </summary>
        public void Dispose() { foreach (var session in sessions) session.Dispose(); server.Dispose(); }

        async Task<FixedLobbySession> SignIn(uint id)
        {
            // Each field is derived from the id so two players never share one. For example, id
            // 1001 gives PersonaName "P1001", ClientPath "/steam1001/steam.exe" and SessionKey
            // "key1001", and SteamId comes from SteamIdFromAccount(1001).
            var account = new LauncherSteamAccount { State = "ready", AccountId = id, SteamId = LauncherSteamAccount.SteamIdFromAccount(id), PersonaName = "P" + id, ClientPath = "/steam" + id + "/steam.exe", SessionKey = "key" + id };
            // Each session gets its own MatcherClient on the shared server and the same two fixed
            // delegates, returning 101047 and false.
            var session = new FixedLobbySession(new MatcherClient(server.BaseAddress.AbsoluteUri, FixedLobbySession.LauncherWorkshopId, "dota"), new Accounts(account), account, () => 101047, () => false);
            sessions.Add(session);
            // The first refresh fills Snapshot, which Room and the tests read straight away.
            await session.RefreshAsync();
            return session;
        }

        /// <summary>
        /// Looks the room up in the session's last refreshed snapshot. It throws if no room has
        /// that number.
        /// </summary>
        static FixedLobbyRoom Room(FixedLobbySession session, int number) { return session.Snapshot.Remote.Rooms.First(room => room.Number == number); }

        /// <summary>
        /// The order matters. The owner joins room 3 first and so owns it. The guest refreshes to
        /// see the room before joining. The owner refreshes to see the guest before starting. Each
        /// player then refreshes to see the ready check and accepts it with that check's id. The
        /// closing refreshes make both snapshots carry the MatchId that is returned.
        /// </summary>
        static async Task<string> MatchAsync(FixedLobbySession owner, FixedLobbySession guest)
        {
            await owner.CommandAsync(Room(owner, 3), "join");
            await guest.RefreshAsync();
            await guest.CommandAsync(Room(guest, 3), "join");
            await owner.RefreshAsync();
            await owner.CommandAsync(owner.Room, "start");
            foreach (var session in new[] { owner, guest })
            {
                await session.RefreshAsync();
                Assert.True(session.CanRespondReady);
                await session.CommandAsync(session.Room, "ready", new Dictionary<string, object> { { "readyCheckId", session.Room.ReadyCheckId }, { "accept", true } });
            }
            await owner.RefreshAsync();
            await guest.RefreshAsync();
            return owner.Snapshot.Remote.MatchId;
        }

        [Fact]
        public async Task SignInReadsRoomsRegionsAndServers()
        {
            var a = await SignIn(1001);
            // A fresh lobby lists eight rooms, and PlayerId is the account id written as a string.
            Assert.Equal(8, a.Snapshot.Remote.Rooms.Length);
            Assert.Equal("1001", a.Snapshot.Remote.PlayerId);
            Assert.True(a.Regions.Single().Selectable);
            Assert.Equal("local-1", a.Servers.Single().Id);
            Assert.True(a.CanWrite);
        }

        [Fact]
        public async Task PrivateRoomAdmitsTheRightPasswordOnly()
        {
            FixedLobbySession a = await SignIn(1001), b = await SignIn(1002);
            await a.CommandAsync(Room(a, 1), "join");
            // A settings change carries the room's current Version as expectedVersion, alongside
            // the new visibility and password.
            await a.CommandAsync(a.Room, "settings", new Dictionary<string, object> { { "expectedVersion", a.Room.Version }, { "visibility", "PRIVATE" }, { "password", "4321" } });
            await b.RefreshAsync();
            // b sees the room as private only after refreshing.
            Assert.True(b.RoomJoinRequiresPassword(Room(b, 1)));
            var wrong = await Assert.ThrowsAsync<MatcherRequestException>(() => b.CommandAsync(Room(b, 1), "join", new Dictionary<string, object> { { "password", "1111" } }));
            Assert.Equal("WRONG_PASSWORD", wrong.Code);
            await b.CommandAsync(Room(b, 1), "join", new Dictionary<string, object> { { "password", "4321" } });
            Assert.Equal(2, b.Room.Members.Length);
            Assert.False(b.Owner);
            // b joined but does not own the room, and the start is refused as
            // InvalidOperationException, not as a server MatcherRequestException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => b.CommandAsync(b.Room, "start"));
        }

        [Fact]
        public async Task OwnerChangesSettingsAndStartsTheQueue()
        {
            var a = await SignIn(1001);
            await a.CommandAsync(Room(a, 2), "join");
            Assert.True(a.Owner);
            // Only the owner of room 2 changes settings here; the new ServerId shows in a.Room
            // without a refresh.
            await a.CommandAsync(a.Room, "settings", new Dictionary<string, object> { { "expectedVersion", a.Room.Version }, { "serverId", "local-1" } });
            Assert.Equal("local-1", a.Room.ServerId);
            await a.CommandAsync(a.Room, "start");
            // The start's reply shows a queued room, which the command confirms by reading the lobby.
            Assert.True(a.Room.Queued);
            await a.RefreshAsync();
            Assert.True(a.Room.Queued);
            Assert.False(a.Editable);
        }

        [Fact]
        public async Task RoomCardCommandCancelsTheQueue()
        {
            var a = await SignIn(1001);
            await a.CommandAsync(Room(a, 2), "join");
            await a.CommandAsync(a.Room, "start");
            await a.RefreshAsync();
            // The command is picked from the refreshed state, so the queued card's cancel runs
            // when the start left the room queued.
            await a.CommandAsync(a.Room, a.Room.Queued ? "cancel-queue" : "start", new Dictionary<string, object>());
            await a.RefreshAsync();
            Assert.False(a.Room.Queued);
        }

        [Fact]
        public async Task SignInMeasuresServerPings()
        {
            var a = await SignIn(1001);
            // Pings arrive after sign-in, so this polls up to 100 times at 50 ms, about 5 seconds.
            for (int i = 0; i < 100 && !a.Servers.Single().PingMs.HasValue; i++) await Task.Delay(50);
            Assert.True(a.Servers.Single().PingMs.HasValue);
        }

        [Fact]
        public async Task ConnectionTestStartsOnceMissedMatchesReachTheGuard()
        {
            // With the threshold at 1, the single abandonment below is enough to reach the
            // connection guard.
            server.MissedThreshold = 1;
            FixedLobbySession a = await SignIn(1001), b = await SignIn(1002);
            await a.AbandonAsync(await MatchAsync(a, b));
            Assert.True(a.ConnectionGuard.Reached && a.CanStartConnectionTest);
            await a.StartConnectionTestAsync();
            Assert.True(a.Snapshot.Remote.MatchConnectionTest && a.ConnectionGuard.Testing);
        }

        [Fact]
        public async Task ReadyCheckAcceptedByBothDeliversTheMatchConnection()
        {
            FixedLobbySession a = await SignIn(1001), b = await SignIn(1002);
            string match = await MatchAsync(a, b);
            Assert.Equal(match, b.Snapshot.Remote.MatchId);
            Assert.Null(a.Room);
            var started = new List<string>();
            // The launcher delegate feeds MatchConnectionDelivery.Send a starter that only records
            // each FileName and returns an empty reader. No process is launched.
            await a.DeliverConnectionAsync(match, () => { }, (exe, target, check, token) =>
                MatchConnectionDelivery.Send(new ProcessStartInfo(target.ClientUri(false)) { UseShellExecute = true }, new ProcessStartInfo(exe, target.ClientUri(false)),
                    info => { started.Add(info.FileName); return new StringReader(""); }, check, token));
            Assert.Equal(new[] { "steam://connect/127.0.0.1:27015/" + match.Replace("match-", "pw") }, started);
        }

        [Fact]
        public async Task ChatReachesTheOtherPlayerAndOverlongTextIsRefused()
        {
            FixedLobbySession a = await SignIn(1001), b = await SignIn(1002);
            // A 101-character message is refused with ArgumentException. The later Single shows it
            // never reached the chat.
            await Assert.ThrowsAsync<ArgumentException>(() => a.SendChatAsync(new string('长', 101)));
            await a.SendChatAsync("大家好");
            await b.RefreshAsync();
            var line = b.Snapshot.Remote.Chat.Single();
            Assert.Equal(new[] { "1001", "大家好" }, new[] { line.PlayerId, line.Text });
        }

        [Fact]
        public async Task PartyInvitationAcceptedAndLeaderTransferred()
        {
            FixedLobbySession a = await SignIn(1001), b = await SignIn(1002);
            Assert.True(await a.PartyCommandAsync("invite", "1002"));
            await b.RefreshAsync();
            var invitation = b.Party.Invitation;
            Assert.Equal("1001", invitation.PlayerId);
            // Acceptance names both the inviter and the invitation id taken from b's refreshed
            // party.
            Assert.True(await b.PartyCommandAsync("accept", invitation.PlayerId, invitation.Id));
            await a.RefreshAsync();
            // After b accepts, a has a team and leads it. The transfer then moves leadership to b
            // alone.
            Assert.True(a.HasTeam && a.PartyLeader);
            Assert.True(await a.PartyCommandAsync("transfer", "1002"));
            await b.RefreshAsync();
            Assert.True(b.PartyLeader);
            Assert.False(a.PartyLeader);
        }

        [Fact]
        public async Task AbandonLeavesTheMatchForThisPlayerOnly()
        {
            FixedLobbySession a = await SignIn(1001), b = await SignIn(1002);
            string match = await MatchAsync(a, b);
            Assert.True(a.CanAbandonMatch);
            await a.AbandonAsync(match);
            await b.RefreshAsync();
            Assert.False(a.HasUnfinishedMatch);
            // Abandonment clears a's unfinished match, while b still sees the same MatchId.
            Assert.Equal(match, b.Snapshot.Remote.MatchId);
        }

        [Fact]
        public async Task ProtocolRefusesASnapshotForAnotherPlayer()
        {
            // Works at the protocol level without a session: authenticate as 1001, sync, then
            // parse the one reply for two expected players.
            using (var client = new MatcherClient(server.BaseAddress.AbsoluteUri, FixedLobbySession.LauncherWorkshopId, "dota"))
            {
                await client.AuthenticateAsync(1001, "P1001", "schinese", 0, CancellationToken.None);
                var reply = await client.SyncAsync(null, 0, CancellationToken.None);
                Assert.Equal("1001", FixedLobbyProtocol.ParseSnapshot(reply, "1001").Remote.PlayerId);
                var error = Assert.Throws<MatcherRequestException>(() => FixedLobbyProtocol.ParseSnapshot(reply, "1002"));
                // Parsing a snapshot for a player other than the one it was made for fails with
                // LOCAL_ACCOUNT_CHANGED.
                Assert.Equal("LOCAL_ACCOUNT_CHANGED", error.Code);
            }
        }
    }
}

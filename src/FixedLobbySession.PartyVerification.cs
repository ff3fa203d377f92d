/*
 * Prepares the connection to a matched game and runs the Steam party ticket check, calling
 * CheckIdentity before and after awaited steps. ConnectionAsync fills a missing workshop or
 * map from the owned active match, asks the client for the match reply and parses it into a
 * MatcherConnection. VerifyPartySteamCoreAsync waits for other work to finish, installs a
 * cached verified session, then reads the party. Its finally block always sets the next attempt
 * time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SelreRa {
    public sealed partial class FixedLobbySession : IDisposable {
        public async Task<MatcherConnection> ConnectionAsync(
            string match, CancellationToken token) {
            var context = CheckConnectionContext(match);
            // The linked source cancels when either the caller's token or the session lifetime
            // token cancels, and it is disposed when the using block ends.
            using (var operation = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token)) {
                await CheckIdentity().ConfigureAwait(false);
                string workshop = context.MatchWorkshop;
                string map = context.MatchMap;
                if (string.IsNullOrEmpty(workshop) || string.IsNullOrEmpty(map)) {
                    var owned = await OwnedActiveMatch(match, operation.Token, true)
                        .ConfigureAwait(false);
                    // A null result means no owned active match was returned, so the call fails
                    // with a 409 MATCH_STATE_CHANGED error that is passed as false.
                    if (owned == null)
                        throw new MatcherRequestException(
                            "MATCH_STATE_CHANGED", 409, false, 0, null);
                    workshop = owned.Workshop;
                    map = owned.Map;
                }
                var reply = await client.MatchAsync(match, operation.Token)
                    .ConfigureAwait(false);
                var connection = MatcherConnection.Parse(
                    reply, match, player, workshop, map);
                // Identity and context are checked again after the network calls, so a connection
                // is only returned if both still pass once those awaits finish.
                await CheckIdentity().ConfigureAwait(false);
                operation.Token.ThrowIfCancellationRequested();
                CheckConnectionContext(match);
                // The probe is stopped only after every check has passed, so on any exception it
                // keeps running.
                networkProbe.Stop("MATCH_CONNECTING");
                return connection;
            }
        }

        async Task<MatcherReply> ReadVerifiedPartySessionAsync(int revision) {
            RequireIdentity();
            // The client scheme is read once and the same flag is passed to every verify call made
            // from the callback.
            bool steamChina = Steam.ClientScheme(Account.ClientPath) == "steamchina";
            var verifier = await client.SteamPartyVerifierAsync(cancellation);
            var reply = await ExchangeSteamPartyTicket(
                Account.ClientPath, Account.AccountId, verifier,
                async (ticket, token) => {
                    // The callback runs once per ticket that ExchangeSteamPartyTicket supplies,
                    // with an identity check before each verify request.
                    RequireIdentity();
                    return await client.VerifySteamPartyTicketAsync(
                        player, Account.PersonaName, L.Current, revision,
                        steamChina, ticket, token);
                }, cancellation);
            RequireIdentity();
            return reply;
        }

        async Task VerifyPartySteamCoreAsync() {
            VerifyingPartySteam = true;
            PartyVerificationStatus = null;
            bool started = false;
            bool verified = false;
            try {
                // Rendering here shows the VerifyingPartySteam state before any awaits.
                if (Changed != null) Changed();
                var cached = await ReadVerifiedPartySessionAsync(authenticatedRevision);
                var deadline = clock.Elapsed.TotalSeconds + 10;
                await CheckIdentity();
                // && binds tighter than ||, so authentication only blocks while it is non-null and
                // not completed. The loop polls every 50 ms until the 10 second deadline.
                while (Busy || Refreshing || authentication != null &&
                       !authentication.IsCompleted) {
                    if (clock.Elapsed.TotalSeconds >= deadline)
                        throw new TimeoutException();
                    await Task.Delay(50, cancellation);
                    await CheckIdentity();
                }
                BeginWrite(false);
                // This flag makes the finally block clear Busy only when this call got past
                // BeginWrite.
                started = true;
                ResetFriendActivity();
                client.UseVerifiedSession(cached, player);
                steamPartySessionVerified = true;
                InvalidateZoneFeeds();
                Uncertain = true;
                await Read();
                Uncertain = false;
                // A Read that completes but leaves Party null still counts as a failure.
                verified = Party != null;
                if (!verified) {
                    steamPartySessionVerified = false;
                    PartyVerificationStatus = "启动器尚未取得组队权限。";
                }
            } catch (OperationCanceledException) {
                // If cancellation happens after the session closes, the status is left unchanged.
                if (!IsClosed)
                    PartyVerificationStatus =
                        "Steam 组队验证暂时不可用，请重试。";
            } catch (MatcherRequestException ex) {
                Log.Info("lobby", "party_steam_verification_failed", ex.Code);
                switch (ex.Code) {
                case "STEAM_TICKET_IN_USE":
                    PartyVerificationStatus =
                        "队伍连接暂时繁忙，正在自动重试。";
                    break;
                case "STEAM_TICKET_REJECTED":
                    PartyVerificationStatus =
                        "Steam 未通过组队身份验证，请检查登录账号后重试。";
                    break;
                case "STEAM_TICKET_DISABLED":
                case "HTTP_404":
                    PartyVerificationStatus = "启动器尚未取得组队权限。";
                    break;
                default:
                    PartyVerificationStatus =
                        "Steam 组队验证暂时不可用，请重试。";
                    break;
                }
            } catch (TimeoutException) {
                PartyVerificationStatus =
                    "Steam 组队验证超时，请稍后重试。";
            } catch (Exception ex) {
                Log.Info("lobby", "party_steam_ticket_unavailable",
                    ex.GetType().Name);
                PartyVerificationStatus =
                    "无法从所选 Steam 客户端取得组队凭据，请检查登录和 Dota 2 安装。";
            } finally {
                if (started)
                    Busy = false;
                VerifyingPartySteam = false;
                // Failures are capped at 5, so the retry delay is 5 s, 10 s, 20 s, 40 s, and then
                // 60 s instead of 80 s. A success resets the count and waits 60 s, and the shift
                // is not evaluated in that case.
                partyVerificationFailures = verified ? 0 :
                    Math.Min(5, partyVerificationFailures + 1);
                nextPartyVerification = clock.Elapsed.TotalSeconds +
                    (verified ? 60 :
                        Math.Min(60, 5 << (partyVerificationFailures - 1)));
                if (!IsClosed && Changed != null)
                    Changed();
            }
        }
    }
}

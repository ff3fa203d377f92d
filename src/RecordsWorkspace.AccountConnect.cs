/*
 * Connects the records workspace to an account and drives page loading. Each await is followed by
 * a check of the stopped flag and an epoch snapshot, so a reset or shutdown during a pending call
 * discards the stale result. ConnectAsync reads the Steam account, may swap in a web query's
 * account, fills the labels and marks the stage Ready. RetryAccountAsync and SelectPageAsync
 * then load the requested page only once that stage is reached. The nested classes let ladder work
 * check that its request and entry list are still current.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SelreRa
{
    internal sealed partial class RecordsWorkspace : Grid
    {
        async Task ConnectAsync()
        {
            // The connecting flag stays set for the whole call, so RetryAccountAsync returns early
            // instead of starting a second pass.
            connecting = true;
            int request = epoch;
            try
            {
                ShowConnecting(false);
                LauncherSteamAccount steam;
                // In web-query mode a failed local read leaves steam null, because the identity
                // comes from query.WebAccount instead; in client mode the exception propagates.
                if (webQuerySelected)
                {
                    try
                    {
                        steam = await accountRead(true);
                    }
                    catch (Exception)
                    {
                        steam = null;
                    }
                }
                else
                {
                    steam = await accountRead(true);
                }
                // A changed epoch or a stop during the read turns the rest of this pass into a
                // cancellation.
                if (stopped || request != epoch) throw new OperationCanceledException();
                identity = steam;
                StartPartyInboxForAccount(steam);
                if (webQuerySelected)
                {
                    // The local account is kept for launching, and identity is cleared until the
                    // web query supplies its own account.
                    localLaunchIdentity = steam;
                    identity = null;
                    query = new WorkspaceDeviceQuery(null, selected, lifetime.Token, WorkspaceDeviceQuery.ConfiguredEndpoint, true, null, null, true);
                    await query.ConnectAsync();
                    identity = query.WebAccount;
                    if (stopped || request != epoch) throw new OperationCanceledException();
                }
                // Both modes meet here: an identity that is not ready for queries fails with
                // STEAM_LOGIN_REQUIRED.
                if (!identity.QueryReady) throw new InvalidOperationException("STEAM_LOGIN_REQUIRED");
                // An empty persona name falls back to the SteamId.
                account.Text = string.IsNullOrEmpty(identity.PersonaName) ? identity.SteamId : identity.PersonaName;
                summary.Text = identity.SteamId;
                ShowConnecting(true);
                // Only client mode needs a session connection; web mode already connected through
                // query.ConnectAsync.
                if (!webQuerySelected) await connectSession();
                if (stopped || request != epoch) throw new OperationCanceledException();
                connectionError = null;
                connectionStage = ConnectionStage.Ready;
                UpdateAccountEntry();
                UpdateNavigationAvailability();
            }
            catch
            {
                // The stage is marked Failed only if this pass is still current; the rethrow
                // leaves display to the caller.
                if (!stopped && request == epoch) connectionStage = ConnectionStage.Failed;
                throw;
            }
            finally
            {
                connecting = false;
            }
        }

        async Task ApplyAccountAsync()
        {
            LauncherSteamAccountMemory.Default().Remember(identity);
            // The remembered identity becomes the query's account, with the web flag off.
            query = new WorkspaceDeviceQuery(identity, selected, lifetime.Token, WorkspaceDeviceQuery.ConfiguredEndpoint, true, null, null, false);
            await query.ConnectAsync();
        }

        async Task RetryAccountAsync()
        {
            if (stopped || connecting) return;
            ResetConnection();
            int request = epoch;
            try
            {
                await ConnectAsync();
                await LoadPageAsync(requestedPage);
            }
            catch (Exception error)
            {
                // Errors from an outdated epoch or after stop are dropped silently.
                if (!stopped && request == epoch) ShowConnection(error);
            }
        }

        async Task OpenAccountClientAsync(string clientPath, Action<string> announce)
        {
            try
            {
                // A path that is not the selected client, or that cannot be opened, falls back to
                // waiting for the account.
                if (!string.Equals(selected(), clientPath, StringComparison.OrdinalIgnoreCase) || !CanOpenSelectedClient(clientPath))
                {
                    await WatchAccountAsync();
                    return;
                }
                launchSelectedClient(clientPath);
                announce(L.T("已请求打开客户端，登录后将继续查询。"));
            }
            catch (Exception exception)
            {
                // One known message passes through unchanged; any other failure gets a generic
                // message.
                announce(L.T(exception.Message == "另一个 Steam 或蒸汽平台客户端正在运行，请先退出该客户端，或在设置中选择正在使用的客户端。" ? "另一个 Steam 或蒸汽平台客户端正在运行，请先退出该客户端，或在设置中选择正在使用的客户端。" : "无法打开所选客户端，请从桌面打开后登录。"));
            }
        }
        internal async Task SelectPageAsync(int value)
        {
            // Only pages 0 to 4 are accepted.
            if (stopped || value < 0 || value > 4) return;
            if (!await CanLeaveSettingsAsync(false)) return;
            CloseStorePage();
            HideLobby();
            requestedPage = value;
            if (value == 2 || value == 3)
                lastStatisticsPage = value;
            SyncNavigationStyle();
            CloseSupport(false);
            if (LauncherVisible)
            {
                // The incremented token invalidates any earlier shell navigation still waiting on
                // Ready or revalidation.
                int token = ++shellNavigation;
                HideLauncher();
                await Ready;
                if (token != shellNavigation || LauncherVisible || stopped) return;
                await WatchAccountAsync();
                if (token != shellNavigation || LauncherVisible || stopped) return;
            }
            // Outside demo mode loading waits for a Ready connection; requestedPage is kept so
            // RetryAccountAsync loads it later.
            if (!demo && (resuming || connectionStage != ConnectionStage.Ready || query == null)) return;
            await LoadPageAsync(requestedPage);
        }

        async Task ReloadPageAsync()
        {
            await SelectPageAsync(page);
        }

        private sealed class LadderState
        {
            public int request;
            public RecordsWorkspace owner;
        }

        private sealed class LadderRequestState
        {
            public LadderState work;
            public ViewportRows entries;
            /// <summary>
            /// Active is true only while the owner still treats the request as current and
            /// ladderEntries is still this exact instance.
            /// </summary>
            public bool Active()
            {
                return work.owner.LadderCurrent(work.request)
                    && ReferenceEquals(work.owner.ladderEntries, entries);
            }
        }
    }
}

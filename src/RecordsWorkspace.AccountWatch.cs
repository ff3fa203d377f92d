/*
 * Keeps the records screen in step with the detected game account. InitializeAsync connects, or
 * fills in sample values in demo mode, then loads the requested page, and only after that starts
 * the account watch and completes the ready signal. Account observations and refreshes reset the
 * connection and reconnect when the account differs. Each operation captures epoch at its start
 * and drops results and errors once epoch has moved on. ResumeAsync waits for readiness and any
 * pending connection before rechecking the account. Buttons run actions through a scope that
 * disables them while the action runs and reports failures in the status text.
 */
using System;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace SelreRa
{
    internal sealed partial class RecordsWorkspace : Grid
    {
        private sealed partial class ButtonActionScope
        {
            /// <summary>
            /// Disabling the button before the first await turns a second click during the action
            /// into a no-op through the IsEnabled check. Because the method is async void, nothing
            /// awaits it, so every failure is handled here.
            /// </summary>
            public async void Run()
            {
                if (!button.IsEnabled)
                {
                    return;
                }

                button.IsEnabled = false;
                try
                {
                    await run();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception error)
                {
                    // Cancellation is swallowed silently, while any other failure puts its text in
                    // the status line. Once the workspace is stopped, neither the button nor the
                    // status is touched.
                    if (!owner.stopped)
                    {
                        button.IsEnabled = true;
                        owner.status.Text = ErrorText(error);
                    }
                }
                finally
                {
                    if (!owner.stopped)
                    {
                        button.IsEnabled = true;
                        // Runs after every action, whether it succeeded or failed, so the
                        // navigation buttons reflect whatever state the action left behind.
                        owner.UpdateNavigationAvailability();
                    }
                }
            }
        }

        private sealed class AccountMenuAction
        {
            public RecordsWorkspace owner;
            public Func<Task> action;

            public AccountMenuAction()
            {
            }

            public async Task RunAsync()
            {
                // The menu is closed before the action starts, so it is already gone while a slow
                // or failing action runs.
                owner.CloseAccountMenu(false);
                await action();
            }
        }

        private async Task ResumeAsync()
        {
            if (demo || stopped)
            {
                return;
            }

            resuming = true;
            body.Visibility = Visibility.Hidden;
            // The cover is shown only when LauncherVisible is false. Otherwise both the body and
            // the cover stay out of sight during the resume.
            resumeCover.Visibility = LauncherVisible ? Visibility.Collapsed : Visibility.Visible;
            UpdateAccountEntry();
            UpdateNavigationAvailability();
            try
            {
                await Ready;
                if (connectionTask != null && !connectionTask.IsCompleted)
                {
                    try
                    {
                        // A failure of the pending connection is ignored, because
                        // CheckAccountAsync(true) runs afterwards either way.
                        await connectionTask;
                    }
                    catch (Exception)
                    {
                    }
                }

                await CheckAccountAsync(true);
            }
            finally
            {
                // Visibility is restored even when the check throws. The exception still reaches
                // the caller.
                resuming = false;
                resumeCover.Visibility = Visibility.Collapsed;
                body.Visibility = LauncherVisible ? Visibility.Hidden : Visibility.Visible;
                if (!stopped)
                {
                    UpdateAccountEntry();
                    UpdateNavigationAvailability();
                }
            }
        }

        private async Task InitializeAsync()
        {
            int startEpoch = epoch;
            try
            {
                try
                {
                    if (!demo)
                    {
                        await ConnectAsync();
                    }
                    else
                    {
                        connectionStage = ConnectionStage.Ready;
                        account.Text = L.T("演示玩家");
                        summary.Text = L.T("24 场对局 · 16 胜 8 负 · 胜率 66.7%");
                        UpdateAccountEntry();
                        UpdateNavigationAvailability();
                    }

                    await LoadPageAsync(requestedPage);
                }
                catch (Exception error)
                {
                    // The error is shown only if epoch is unchanged since the start, so an
                    // initialization that a reset has overtaken stays quiet.
                    if (!stopped && startEpoch == epoch)
                    {
                        ShowConnection(error);
                    }
                }
            }
            finally
            {
                // The watch starts whether or not connecting succeeded. Ready completes in every
                // case, so awaiting Ready in ResumeAsync never hangs after a failed start.
                if (!demo && !stopped)
                {
                    accountWatch.Start();
                }

                ready.TrySetResult(true);
            }
        }

        private async void StartPartyInboxForAccount(LauncherSteamAccount detected)
        {
            await ObservePartyInboxAsync(detected);
        }

        internal async Task RefreshLaunchAccountAsync(LauncherSteamAccount observedAccount)
        {
            if (demo || stopped)
            {
                return;
            }

            StartPartyInboxForAccount(observedAccount);
            // With web query selected, only the local launch identity is refreshed and the records
            // connection is left alone.
            if (webQuerySelected)
            {
                localLaunchIdentity = LaunchAccountGuard.Copy(observedAccount);
                UpdateAccountEntry();
                return;
            }

            ResetConnection();
            identity = LaunchAccountGuard.Copy(observedAccount);
            // currentEpoch is read after the reset, so only a later change of epoch makes this
            // observation's results stale.
            int currentEpoch = epoch;
            ShowConnecting(false);
            // Awaiting the previous connection task before connecting keeps two connects from
            // overlapping. Its failure is ignored because a fresh connect follows.
            Task snapshot = connectionTask;
            if (snapshot != null && !snapshot.IsCompleted)
            {
                try
                {
                    await snapshot;
                }
                catch (Exception)
                {
                }
            }

            if (stopped || currentEpoch != epoch)
            {
                return;
            }

            try
            {
                await ConnectAsync();
                if (!stopped && currentEpoch == epoch)
                {
                    await LoadPageAsync(requestedPage);
                }
            }
            catch (Exception error)
            {
                if (!stopped && currentEpoch == epoch)
                {
                    ShowConnection(error);
                }
            }
        }

        private async Task WatchAccountAsync()
        {
            int startEpoch = epoch;
            try
            {
                LauncherSteamAccount current = await accountRead(false);
                if (stopped || startEpoch != epoch)
                {
                    return;
                }

                // Nothing reconnects while connecting is set. It also skips when both accounts are
                // inactive with equal State and the same ClientPath ignoring case (C:\Steam
                // matches c:\steam), or when current is active and its SessionKey equals
                // identity's.
                if (stopped || connecting || (!current.Active && identity != null && !identity.Active && current.State == identity.State && string.Equals(current.ClientPath, identity.ClientPath, StringComparison.OrdinalIgnoreCase)) || current.Active && identity != null && current.SessionKey == identity.SessionKey)
                {
                    return;
                }

                ResetConnection();
                int connectEpoch = epoch;
                try
                {
                    await ConnectAsync();
                    if (!stopped && connectEpoch == epoch)
                    {
                        await LoadPageAsync(requestedPage);
                    }
                }
                catch (Exception error)
                {
                    if (!stopped && connectEpoch == epoch)
                    {
                        ShowConnection(error);
                    }
                }
            }
            catch (Exception error)
            {
                if (!stopped && startEpoch == epoch)
                {
                    // A failure while reading the account resets the connection before showing the
                    // error, whereas a failed connect only shows it.
                    ResetConnection();
                    ShowConnection(error);
                }
            }
        }
    }
}

/*
 * Handles the workspace's account flows: closing launcher settings back to where they were opened
 * from, keeping a party-inbox lobby surface matched to the active local account and selected map,
 * signing in to a web query account through the system browser, and switching back to the local
 * account. The two login methods share the connecting flag, so neither starts while the other is
 * running. Generation counters (inboxGeneration, epoch) make results that arrive after the
 * account, map or workspace has changed get discarded instead of applied.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SelreRa {
    internal sealed partial class RecordsWorkspace : Grid {
        private async void CloseLauncherSettings() {
            if (!LauncherVisible || !launcherSurface.SettingsVisible) return;
            // CanLeaveSettingsAsync can refuse the close, and then nothing changes.
            if (!await CanLeaveSettingsAsync(false)) return;
            launcherSurface.ShowPage(false, false);
            // The return target is checked in order: an open lobby that is not inbox-only, then
            // the game page, else the launcher hides unless settingsReturnToLauncher asks to keep
            // it.
            if (settingsFromLobby && lobbySurface != null && !lobbySurface.IsClosed && !lobbySurface.PartyInboxOnly) ShowLobby(lobbySurface);
            else if (settingsFromGame) { launcherSurface.IsEnabled = false; gamePageHost.Visibility = Visibility.Visible; UpdateGameState(); }
            else if (!settingsReturnToLauncher) HideLauncher();
            SyncNavigationStyle();
            UpdateNavigationAvailability();
            settingsNavigation.Focus();
        }
        internal async Task ObservePartyInboxAsync(LauncherSteamAccount local) {
            if (stopped || CreatePartyInbox == null) return;
            bool active = local != null && local.Active;
            string map = libraryController != null ? (libraryController.SelectedLobbyMap ?? "dota") : "dota";
            // When no account is active, any stored identity counts as a change. For example,
            // local null with inboxIdentity set gives true.
            bool identityChanged = active ? !MainForm.SameRepairAccount(inboxIdentity, local) : inboxIdentity != null;
            if (identityChanged || map != inboxMap) {
                // Bumping the generation makes any creation still in flight for the old identity
                // or map discard its result at the check after the await.
                inboxGeneration++;
                inboxMap = map;
                inboxIdentity = active ? LaunchAccountGuard.Copy(local) : null;
                retryPartyInboxUtc = DateTime.MinValue;
                // disconnectedIdentity is cleared only on an identity change, so a map switch
                // alone keeps suppressing an account that disconnected.
                if (identityChanged) disconnectedIdentity = null;
            }
            int generation = inboxGeneration;
            if (lobbySurface != null) {
                // The current surface is kept when it matches the account and is a full lobby,
                // already on this map, or mid-switch. Otherwise it is detached and a new inbox may
                // be opened.
                if (active && !lobbySurface.IsClosed && lobbySurface.MatchesAccount(local) && (!lobbySurface.PartyInboxOnly || lobbySurface.Map == map || lobbySurface.SwitchInProgress)) return;
                if (LobbyVisible) ShowLauncher(false);
                DetachLobbySurface(true);
            }
            // This allows one open attempt per generation and skips a disconnected account and any
            // time before the retry deadline.
            if (!active || openingInboxGeneration == generation || MainForm.SameRepairAccount(disconnectedIdentity, local) || DateTime.UtcNow < retryPartyInboxUtc) return;
            openingInboxGeneration = generation;
            FixedLobbySurface surface = null;
            try {
                surface = await CreatePartyInbox(local, map);
                // If state moved on during the await, surface is still non-null here, so the
                // finally block disposes it.
                if (stopped || generation != inboxGeneration || lobbySurface != null || (libraryController != null && map != (libraryController.SelectedLobbyMap ?? "dota"))) return;
                if (surface == null) {
                    // A null surface retries after 5 seconds. A thrown exception backs off for 1
                    // minute instead.
                    retryPartyInboxUtc = DateTime.UtcNow.AddSeconds(5);
                    return;
                }
                surface.PartyInboxOnly = true;
                AttachLobbySurface(surface);
                // Ownership passes to AttachLobbySurface, and clearing the local keeps finally
                // from disposing an attached surface.
                surface = null;
            } catch (Exception exception) {
                if (!stopped && generation == inboxGeneration) {
                    retryPartyInboxUtc = DateTime.UtcNow.AddMinutes(1);
                    Log.Info("lobby", "party_inbox_unavailable", exception.GetType().Name);
                }
            } finally {
                if (surface != null) surface.Dispose();
                // The marker is reset only if it still belongs to this call, so a newer
                // generation's open stays guarded.
                if (openingInboxGeneration == generation) openingInboxGeneration = -1;
            }
        }
        async Task LoginSteamWebAsync() {
            if (connecting || stopped || demo) return;
            CloseAccountMenu(false);
            ResetConnection();
            webQuerySelected = true;
            connecting = true;
            // The flow ends either with the workspace lifetime or through the Cancel button and
            // Escape key, which both call flow.Cancel.
            CancellationTokenSource flow = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            browserLogin = flow;
            // epoch is captured so the code can detect a workspace reset that happens while the
            // browser login is awaited.
            int generation = epoch;
            bool accepted = false, enabled = false;
            string result = null;
            SteamBrowserReturn returnBinding = null;
            Grid overlay = new Grid();
            overlay.Background = ElectronDesktopTheme.DialogScrim;
            overlay.Focusable = true;
            // The overlay spans every row and column at z-index 160, so it covers the workspace
            // while the login runs.
            Grid.SetRowSpan(overlay, RowDefinitions.Count);
            Grid.SetColumnSpan(overlay, ColumnDefinitions.Count);
            System.Windows.Controls.Panel.SetZIndex(overlay, 160);
            StackPanel content = new StackPanel();
            FrameworkElement mark = LauncherGlyphs.Create("steam", 36, Gold);
            mark.HorizontalAlignment = HorizontalAlignment.Left;
            mark.Margin = new Thickness(0d, 0d, 0d, 18d);
            content.Children.Add(mark);
            TextBlock message = DesktopOverlay.Body(L.T("正在打开系统默认浏览器…"));
            content.Children.Add(message);
            Button cancel = Action("取消登录", delegate { flow.Cancel(); message.Text = L.T("正在取消…"); return Task.FromResult(false); });
            DesktopOverlay.ActionButton(cancel, false, false);
            cancel.HorizontalAlignment = HorizontalAlignment.Right;
            Border dialog = DesktopOverlay.Dialog(L.T("通过 Steam 网页登录"), content, cancel, 480d);
            dialog.Margin = new Thickness(24d);
            DesktopOverlay.Fit(dialog, overlay, 24d);
            overlay.Children.Add(dialog);
            overlay.PreviewKeyDown += delegate(object sender, KeyEventArgs e){ if (e.Key == Key.Escape) { e.Handled = true; flow.Cancel(); } };
            KeyboardNavigation.SetTabNavigation(overlay, KeyboardNavigationMode.Cycle);
            Children.Add(overlay);
            cancel.Focus();
            try {
                LauncherSteamAccount localIdentity;
                try {
                    // A failed local account read is treated as having no local identity, not as a
                    // login failure.
                    localIdentity = await accountRead(false);
                } catch (Exception) {
                    localIdentity = null;
                }
                localLaunchIdentity = localIdentity;
                flow.Token.ThrowIfCancellationRequested();
                SteamBrowserReturn.Register(System.Windows.Forms.Application.ExecutablePath);
                returnBinding = new SteamBrowserReturn(delegate {
                    if (Dispatcher.HasShutdownStarted) return;
                    Dispatcher.BeginInvoke(new Action(delegate {
                        // The callback can fire off the UI thread, so it is marshalled to the
                        // dispatcher. It acts only if this binding is still the current one and
                        // the query is a connected web login.
                        if (!stopped && ReferenceEquals(browserReturn, returnBinding) && query != null && query.IsWebLogin && query.Connected) owner.ReturnFromBrowserLogin();
                    }));
                });
                browserReturn = returnBinding;
                // enabled marks that the browser return was set up, which picks which failure
                // message is shown below.
                enabled = true;
                // The query is tied to lifetime.Token, while the login call below gets flow.Token.
                query = new WorkspaceDeviceQuery(null, selected, lifetime.Token, WorkspaceDeviceQuery.ConfiguredEndpoint, true, null, null, true);
                await query.LoginInBrowserAsync(delegate(Uri uri){
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                    message.Text = L.T("请在系统浏览器中完成 Steam 登录，允许打开 CYMETIX 后将自动返回。链接五分钟内有效，验证结果仅保存在本机。");
                }, flow.Token, returnBinding.Destination);
                // Returning here still runs the finally block, which removes the overlay and
                // resets connecting.
                if (stopped || generation != epoch) return;
                // The return binding is enabled only after verification has succeeded.
                returnBinding.EnableAfterVerification();
                identity = query.WebAccount;
                account.Text = identity.SteamId;
                summary.Text = identity.SteamId;
                connectionError = null;
                connectionStage = ConnectionStage.Ready;
                UpdateAccountEntry();
                UpdateNavigationAvailability();
                accepted = true;
                result = L.T("Steam 网页登录成功，已切换查询账号。");
            } catch (OperationCanceledException) {
                result = L.T("已取消 Steam 网页登录。");
            } catch (TimeoutException) {
                result = L.T("Steam 登录已超时，请重新登录。");
            } catch (Exception) {
                result = L.T(enabled ? "无法完成 Steam 网页登录，请检查网络和默认浏览器后重试。" : "无法设置浏览器返回客户端，请检查本机权限后重试。");
            } finally {
                // The return binding is kept only after a successful login. Every other exit
                // disposes it.
                if (!accepted) DisposeBrowserReturn();
                Children.Remove(overlay);
                browserLogin = null;
                flow.Dispose();
                connecting = false;
            }
            // Follow-up loading runs after the overlay is gone and only if the workspace was not
            // reset meanwhile.
            if (stopped || generation != epoch) return;
            if (accepted) {
                try { await LoadPageAsync(requestedPage); }
                catch (Exception exception) { ShowConnection(exception); result = ErrorText(exception); }
            } else {
                // On failure, web mode stays selected only if a stored web session still exists,
                // and the account connection is retried.
                webQuerySelected = WorkspaceDeviceQuery.HasWebSession;
                await RetryAccountAsync();
            }
            status.Text = result;
            if (launcherSurface != null) launcherSurface.SetAccountNotice(result);
            accountEntry.Focus();
        }
        async Task UseLocalQueryAccountAsync() {
            if (connecting || stopped) return;
            connecting = true;
            try {
                // A web sign-out happens only for a web-login query, but the stored session is
                // forgotten in either case.
                if (query != null && query.IsWebLogin) await query.SignOutWebAsync();
                WorkspaceDeviceQuery.ForgetWebSession();
            } catch (Exception) {
                status.Text = L.T("无法清除本机网页登录记录，请重试。");
                if (launcherSurface != null) launcherSurface.SetAccountNotice(status.Text);
                // On failure webQuerySelected stays as it was. finally still clears connecting
                // before this return.
                return;
            } finally {
                connecting = false;
            }
            // Local mode is selected only after the web session was cleared, and then the account
            // connection is retried.
            webQuerySelected = false;
            await RetryAccountAsync();
        }
    }
}

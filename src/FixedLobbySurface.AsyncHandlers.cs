/*
 * Asynchronous handlers for the lobby surface: they load chat members' membership into rows,
 * restart or connect the lobby session, refresh the active-player list, navigate to a player's
 * room, fill avatar images and profile names, build a player context menu, and run the modal
 * confirm flow.
 * Most work goes through the shared session object. The stopped flag is checked after each await
 * so that results arriving after shutdown are dropped.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SelreRa {
    public sealed partial class FixedLobbySurface : UserControl, IDisposable {
        async void StartMemberIdentityLoadAsync(
            FrameworkElement row,
            ChatMemberRow member) {
            member.Loading = true;
            try {
                // Because of ConfigureAwait(false), the continuation may run off the UI thread, so
                // the property copies are posted back through Dispatcher.InvokeAsync.
                LobbyMembership identity = await chatMembership.LoadAsync(member.SteamId).ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() => {
                    // The row may have been detached or reassigned to another member while the
                    // load ran, and in that case the result is discarded.
                    if (stopped ||
                        row.Parent == null ||
                        !ReferenceEquals(row.Tag, member)) return;
                    // A member with a current monthly card is shown with a red name.
                    if (identity.IsRed) member.Author.Foreground = ElectronDesktopTheme.Dire;
                });
            } catch (OperationCanceledException) {
            } finally {
                // This runs on every exit path, including cancellation, so Loading never stays
                // set.
                member.Loading = false;
            }
        }

        async Task RestartConnectionAsync() {
            await Act(session.RestartLobbyAsync, true);
            // The connection wait is cleared only after Act completes, so it survives if Act
            // throws.
            connectionWait = null;
        }

        async Task RefreshActiveListAsync() {
            await session.RefreshActiveAsync();
            // The list is redrawn only while the surface is still running.
            if (!stopped) ShowActiveList();
        }

        async Task OpenDesktopActiveRoom(FixedActivePlayer player) {
            // Nothing opens for a player who is in a match, a player with a room number of zero or
            // below, or when no snapshot exists yet.
            if (player.Playing ||
                player.RoomNumber <= 0 ||
                session.Snapshot == null) return;
            // A room in another zone needs a zone switch first, which requires write access and no
            // active match. An empty zone means the current zone is searched.
            if (!string.IsNullOrEmpty(player.Zone) &&
                player.Zone != session.Snapshot.Remote.Zone) {
                if (!session.CanWrite || session.ActiveMatch) return;
                await session.ChangeZoneAsync(player.Zone);
                // During the awaited switch the session may have closed or the surface may have
                // stopped.
                if (session.IsClosed || stopped) return;
            }
            // session.Snapshot is read again after the await. The room must match on number, and
            // also on zone when the player has one.
            FixedLobbyRoom room = session.Snapshot.Remote.Rooms.FirstOrDefault(item =>
                item.Number == player.RoomNumber &&
                (string.IsNullOrEmpty(player.Zone) || item.Zone == player.Zone));
            if (room == null) return;
            ClearDesktopRoomFilters();
            SelectDesktopLobbyTab(false);
            FocusDesktopRoom(room);
        }
        async void ShowPlayerAvatarAsync(
            Image target,
            string player,
            Action<BitmapSource> loaded = null) {
            try {
                // The explicit Width is used when it is set, otherwise ActualWidth. The value is
                // rounded up and clamped to 32–128: an ActualWidth of 40.2 gives 41, a Width of
                // 200 gives 128, and an unlaid 0 gives 32.
                double requestedSize = double.IsNaN(target.Width) ?
                    target.ActualWidth : target.Width;
                int avatarSize = (int)Math.Max(32d, Math.Min(128d,
                    Math.Ceiling(requestedSize)));
                BitmapSource source = await avatars.LoadAsync(
                    PublicSteamAvatars.FromDotaId(player),
                    session.Account.ClientPath,
                    avatarSize,
                    session.Cancellation);
                // The callback fires only after the image has actually been set.
                if (stopped || source == null) return;
                target.Source = source;
                if (loaded != null) loaded(source);
            } catch (OperationCanceledException) {
            } catch (Exception ex) {
                // Only the exception type name is logged.
                Log.Info("lobby", "avatar_unavailable", ex.GetType().Name);
            }
        }

        async void ShowPlayerProfileNameAsync(
            TextBlock target,
            string player,
            string suffix) {
            try {
                PublicSteamProfile profile = await avatars
                    .ProfileAsync(PublicSteamAvatars.FromDotaId(player), session.Cancellation);
                // A blank name leaves the existing text unchanged.
                if (stopped || profile == null || String.IsNullOrWhiteSpace(profile.Name)) return;
                ColorEmoji.SetText(target, profile.Name + suffix);
            } catch (OperationCanceledException) {
            } catch (Exception ex) {
                Log.Info(
                    "lobby",
                    "public_profile_unavailable",
                    ex.GetType().Name);
            }
        }

        async Task OpenProfile(string player) {
            LauncherSteamAccount account = await session.ReadCommerceIdentityAsync();
            string steamId = PublicSteamAvatars.FromDotaId(player);
            // If FromDotaId returns null, no page is opened.
            if (steamId == null) return;
            Steam.OpenClientPage(account.ClientPath, "url/SteamIDPage/" + steamId);
        }

        void HandlePlayerContextMenu(
            Button button,
            string player) {
            // The menu is built but not shown here; it is stored in button.Tag. Nothing is built
            // without write access.
            if (!session.CanWrite) return;
            ContextMenu menu = new ContextMenu { PlacementTarget = button };
            var profileItem = new MenuItem { Header = L.T("打开 Steam 资料") };
            profileItem.Click += async (_, __) => {
                try {
                    await OpenProfile(player);
                } catch (OperationCanceledException) {
                } catch (Exception ex) {
                    // The notice is written only while the surface is running, but the failure is
                    // always logged.
                    if (!stopped) notice.Text = L.T("无法打开 Steam 资料。");
                    Log.Error("lobby", "profile_failed",
                        "Steam profile could not be opened.", ex);
                }
            };
            menu.Items.Add(profileItem);
            Action<string, string> add = (label, value) => {
                var item = new MenuItem { Header = L.T("复制") + " " + label };
                // If the clipboard copy throws ExternalException, ShowIdentifier displays the
                // value with a localized prompt, but only while the anchor button is still
                // visible.
                item.Click += (___, ____) => { try { CopyToClipboard(value); }
                    catch (ExternalException) {
                        FrameworkElement anchor =
                            menu.PlacementTarget as FrameworkElement;
                        if (anchor != null && anchor.IsVisible)
                            ShowIdentifier(anchor, label, value,
                                L.T("复制失败，请手动复制账号 ID。"));
                    }
                };
                menu.Items.Add(item);
            };
            // A null player is offered as "0". The second entry appears only when FromDotaId
            // yields a value.
            add("ID64", player == null ? "0" : player);
            string steamId = PublicSteamAvatars.FromDotaId(player);
            if (steamId != null) add(L.T("私密 ID"), steamId);
            button.Tag = menu;
        }

        /// <summary>
        /// Returns true for a min/max rating key whose prefix is not this room's Summary.Id
        /// followed by "|". For room "r1", "r2|minRating" is true, while "r1|maxRating" and
        /// "r1|name" are false. With a null room, every rating key is true.
        /// </summary>
        static bool IsForeignRatingFilter(FixedLobbyRoom room, string key) {
            return (key.EndsWith("|minRating", StringComparison.Ordinal) ||
                    key.EndsWith("|maxRating", StringComparison.Ordinal)) &&
                (room == null || !key.StartsWith(room.Summary.Id + "|",
                    StringComparison.Ordinal));
        }

        async Task ConnectLobbyAsync() {
            await OnConnect(false);
        }

        async Task ConfirmDesktopModal_Click(
            object sender,
            RoutedEventArgs e,
            Button cancel,
            Border frame,
            Func<Task> confirm,
            Func<bool> canConfirm) {
            // A failing validator leaves the modal open. Otherwise the modal closes before confirm
            // is awaited.
            if (canConfirm != null && !canConfirm()) return;
            CloseDesktopModal();
            await confirm();
        }

        void FocusDesktopModalAction_Loaded(
            object sender,
            RoutedEventArgs e,
            Button cancel,
            Border frame) {
            // Focus moves only if this frame is still the visible modal content, so a late Loaded
            // event from a replaced frame does nothing.
            if (modal.Child == frame && modal.IsVisible) cancel.Focus();
        }

        void DesktopModalInput_Changed(
            object sender,
            TextChangedEventArgs e,
            Button accept,
            Func<bool> canConfirm) {
            // A null validator keeps the accept button always enabled.
            accept.IsEnabled = canConfirm == null || canConfirm();
        }

        async void DesktopModalInput_KeyDown(
            object sender,
            KeyEventArgs e,
            Button accept,
            Func<Task> confirm) {
            // Return acts as accept only while the button is enabled. Marking the event handled
            // stops further handling of the key.
            if (e.Key != Key.Return || !accept.IsEnabled) return;
            e.Handled = true;
            CloseDesktopModal();
            await confirm();
        }
    }
}

/*
 * Builds the owner's room settings editors, the password prompt for joining a private room and the
 * ready-check member list for the lobby surface. Each editor is a small holder object: the surface
 * fills in its controls, its `update` and `apply` or `submit` delegates and the room it was opened
 * for, then wires its handlers to control events. Every save or join first checks that
 * `surface.session.Room` or the snapshot still matches that captured room, and then sends the
 * room's `Version` as `expectedVersion`. A password counts as confirmed only once the session
 * reports it, and only then is it stored in `confirmedRoomPassword`, which the visibility toggle
 * reuses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using WinFormsIntegration = System.Windows.Forms.Integration;


namespace SelreRa {
public sealed partial class FixedLobbySurface : UserControl, IDisposable
{
    /// <summary>
    /// Flips the room between PRIVATE and PUBLIC in one settings command, sending the version of
    /// the room object it was given.
    /// </summary>
    private async Task ToggleRoomVisibilityAsync(FixedLobbyRoom room)
    {
        // The password deliberately persists while the room becomes public.
        // PRIVATE cannot be saved without a valid password, so reopening the
        // selector shows the original secret and a complete public round trip
        // restores the private invitation without retyping it.
        var body = new Dictionary<string, object> {
            { "expectedVersion", room.Version },
            { "visibility", room.Visibility == "PRIVATE" ? "PUBLIC" : "PRIVATE" }
        };
        // The room is not private here, so it is about to become private; the last confirmed
        // password goes with it when valid. Example: a PUBLIC room with a valid confirmed password
        // sends visibility PRIVATE plus that password.
        if (room.Visibility != "PRIVATE" && FixedLobbySession.ValidPassword(confirmedRoomPassword))
            body["password"] = confirmedRoomPassword;
        await Act(() => session.CommandAsync(room, "settings", body), true, false);
    }

    /// <summary>
    /// Owner-side editor for the password of a private room; `apply` takes the allowUnchanged flag
    /// used by ApplyPasswordAsync.
    /// </summary>
    private sealed class PasswordEditor
    {
        public TextBox draft;
        /// <summary>
        /// Set while a save is awaited, so a second Return or click is dropped instead of sending
        /// an overlapping request.
        /// </summary>
        public bool saving;
        public Func<bool, Task> apply;
        public Button save;
        public Action update;
        public FixedLobbySurface surface;
        public FixedLobbyRoom room;
        /// <summary>
        /// Gate the surface sets for the save button; UpdateSave never enables the button without
        /// it.
        /// </summary>
        public bool enabled;

        /// <summary>
        /// Returns silently unless the user is the editing owner and the session room is still this
        /// room, still PRIVATE, and has the same password as when the editor was opened. Also
        /// returns unless the draft is valid. With allowUnchanged false, a draft equal to the
        /// current password is ignored.
        /// </summary>
        public async Task ApplyPasswordAsync(bool allowUnchanged) {
            var current = surface.session.Room;
            if (saving || !surface.session.Editable || !surface.session.Owner
                || current == null || current.Summary.Id != room.Summary.Id
                || current.Visibility != "PRIVATE" || current.Password != room.Password
                || !FixedLobbySession.ValidPassword(draft.Text)
                || (!allowUnchanged && draft.Text == current.Password)) return;
            saving = true;
            var password = draft.Text;
            try {
                // Settings is awaited and then the session is re-read, because the room can change
                // or be replaced while the request is in flight.
                await surface.Settings(current, "password", password);
                // Only a password that the session's room now reports is recorded as confirmed.
                if (surface.session.Room != null
                    && surface.session.Room.Summary.Id == room.Summary.Id
                    && surface.session.Room.Password == password)
                    surface.confirmedRoomPassword = password;
            } finally {
                saving = false;
            }
        }

        /// <summary>
        /// The save button passes false, so it never resends an unchanged password.
        /// </summary>
        public Task SavePassword() {
            return apply(false);
        }

        /// <summary>
        /// Compares the draft with the password captured when the editor was created, not with a
        /// later session value.
        /// </summary>
        public void UpdateSave() {
            save.IsEnabled = enabled && FixedLobbySession.ValidPassword(draft.Text) && draft.Text != room.Password;
        }

        public void OnDraftChanged(object sender, TextChangedEventArgs e) {
            update();
        }

        /// <summary>
        /// Return works only while the session is editable and the draft is valid. It marks the key
        /// handled before awaiting and passes true, so Return can resend the same password.
        /// </summary>
        public async void OnDraftKeyDown(object sender, KeyEventArgs e) {
            if (e.Key != Key.Return || !surface.session.Editable
                || !FixedLobbySession.ValidPassword(draft.Text))
                return;
            e.Handled = true;
            await apply(true);
        }
    }

    /// <summary>
    /// Owner-side editor for the min and max rating bounds, where 0 means no bound.
    /// </summary>
    private sealed class RatingEditor
    {
        public TextBlock caption;
        public TextBox min;
        public TextBox max;
        public bool saving;
        public Func<Task> apply;
        public Button save;
        public Action update;
        /// <summary>
        /// The last server values written into the boxes, so Refresh rewrites the text only when
        /// the room's bounds change and leaves the user's typing alone otherwise.
        /// </summary>
        public int shownMin;
        public int shownMax;
        public FixedLobbySurface surface;
        public FixedLobbyRoom room;

        /// <summary>
        /// Both boxes must parse and the session room must still be this room and editable, or
        /// nothing is sent.
        /// </summary>
        public async Task ApplyRatingAsync() {
            int low;
            int high;
            if (saving || !FixedLobbySurface.TryRating(min.Text, out low)
                || !FixedLobbySurface.TryRating(max.Text, out high)
                || surface.session.Room == null
                || surface.session.Room.Summary.Id != room.Summary.Id
                || !surface.session.Editable) return;
            // Swaps only when both bounds are set. Example: min 2000 and max 1500 become 1500 and
            // 2000, while min 1500 with max 0 stays an open-ended range.
            if (low > 0 && high > 0 && low > high) {
                var swap = low;
                low = high;
                high = swap;
            }
            var current = surface.session.Room;
            // Nothing is sent when the normalized bounds already match the room.
            if (low == current.MinRating && high == current.MaxRating) return;
            saving = true;
            // The anchor is captured before the popover closes, so focus can go back to the
            // control that opened it.
            var anchor = surface.upstreamPopoverAnchor;
            surface.CloseReplicaPopover();
            if (anchor != null && anchor.IsVisible && anchor.IsEnabled)
                anchor.Focus();
            await surface.Act(() => surface.session.CommandAsync(current, "settings", new Dictionary<string, object> {
                { "expectedVersion", current.Version }, { "minRating", low }, { "maxRating", high }
            }), true, false);
        }

        /// <summary>
        /// Applies the same parsing and swap as ApplyRatingAsync, so the button is enabled only
        /// when a save would send something different. high starts at 0 because it stays unassigned
        /// if the min parse fails.
        /// </summary>
        public void UpdateSave() {
            var low = 0;
            var high = 0;
            var valid = FixedLobbySurface.TryRating(min.Text, out low) && FixedLobbySurface.TryRating(max.Text, out high);
            int swap;
            if (low > 0 && high > 0 && low > high) {
                swap = low;
                low = high;
                high = swap;
            }
            var current = surface.session.Room;
            save.IsEnabled = valid && surface.session.Editable && current != null && (low != current.MinRating || high != current.MaxRating);
        }

        public void OnMinChanged(object sender, TextChangedEventArgs e) {
            update();
        }

        public void OnMaxChanged(object sender, TextChangedEventArgs e) {
            update();
        }

        /// <summary>
        /// Return does exactly what the save button would, and only while that button is enabled.
        /// </summary>
        public async void OnRatingKeyDown(object sender, KeyEventArgs e) {
            if (e.Key != Key.Return || !save.IsEnabled) return;
            e.Handled = true;
            await apply();
        }

        /// <summary>
        /// Copies the session room's bounds into the boxes and caption; with no room it leaves
        /// everything as it is.
        /// </summary>
        public void Refresh() {
            var current = surface.session.Room;
            if (current == null) return;
            if (shownMin != current.MinRating || shownMax != current.MaxRating) {
                shownMin = current.MinRating;
                shownMax = current.MaxRating;
                // A bound of 0 shows as an empty box, matching the "any" wording in the caption.
                var minText = shownMin == 0 ? "" : shownMin.ToString(CultureInfo.InvariantCulture);
                var maxText = shownMax == 0 ? "" : shownMax.ToString(CultureInfo.InvariantCulture);
                if (min.Text != minText)
                    min.Text = minText;
                if (max.Text != maxText)
                    max.Text = maxText;
                caption.Text = FixedLobbyCopy.F("TEXT_HTTP_RATING_RANGE", shownMin > 0 ? (object)shownMin : FixedLobbyCopy.T("TEXT_HTTP_RATING_ANY"), shownMax > 0 ? (object)shownMax : FixedLobbyCopy.T("TEXT_HTTP_RATING_ANY"));
            }
            // Runs even when the bounds are unchanged, so the save button follows the latest
            // session state.
            update();
        }
    }

    /// <summary>
    /// State of one password prompt for joining room `id`. The admission key and the match to
    /// abandon are captured when the prompt opens, and a join is refused once either no longer
    /// holds.
    /// </summary>
    private sealed class PrivateJoinPrompt
    {
        public string id;
        public bool pending;
        public string admissionKey;
        public string matchToAbandon;
        public Func<bool> sameMatch;
        public Func<FixedLobbyRoom> target;
        public TextBlock hint;
        public TextBox password;
        public TextBlock error;
        public Border errorFrame;
        public TextBlock cooldown;
        public Button accept;
        public Button cancel;
        public Action update;
        public Func<Task> submit;
        public FixedLobbySurface surface;

        /// <summary>
        /// True when the match to abandon is still the one the surface would abandon, or when no
        /// unfinished match remains.
        /// </summary>
        public bool SameMatch() {
            return matchToAbandon == surface.RoomEntryAbandonMatch || !surface.session.HasUnfinishedMatch;
        }

        /// <summary>
        /// Looks the room up by id in the latest snapshot; null when there is no snapshot or the
        /// room is gone.
        /// </summary>
        public FixedLobbyRoom FindTarget() {
            if (surface.session.Snapshot != null) {
                return surface.session.Snapshot.Remote.Rooms.FirstOrDefault(r => r.Summary.Id == id);
            }
            return null;
        }

        /// <summary>
        /// Rebuilds every control's state from the session; it is called after typing, after each
        /// submit step and by the surface.
        /// </summary>
        public void Update() {
            var room = target();
            // Shows the longer of the global retry wait and this room's own join cooldown.
            var seconds = Math.Max(surface.session.RetrySeconds, surface.session.JoinCooldown(id));
            var canJoin = !pending && sameMatch() && surface.session.PartyAdmissionKey(room) == admissionKey && surface.CanEnterRoom(room);
            password.IsEnabled = canJoin;
            if (accept != null) {
                accept.IsEnabled = canJoin && FixedLobbySession.ValidPassword(password.Text);
                accept.Content = pending ? FixedLobbyCopy.T("TEXT_UI_CommercialProcessing") : FixedLobbyCopy.T("TEXT_HTTP_MATCH_092");
            }
            if (cancel != null) cancel.Content = pending ? FixedLobbyCopy.T("TEXT_LOBBY_CLOSE") : FixedLobbyCopy.T("TEXT_HTTP_MATCH_093");
            var roomEntryIssue = surface.session.PartyRoomEntryIssue(room);
            // Priority order: lobby map notice, party entry issue, then a fixed text. Example: not
            // pending, no issue and a room at 8 of 8 players gives the full-room text ahead of the
            // closed-room check.
            hint.Text = !pending && (surface.lobbyMapOutdated || surface.lobbyMapUpdating)
                ? surface.LobbyMapJoinNotice()
                : !pending && roomEntryIssue.Length > 0
                    ? roomEntryIssue
                    : FixedLobbyCopy.T(pending ? "TEXT_LOBBY_CLOSE_PENDING_HINT" : room != null && room.Summary.Players >= room.Summary.Capacity ? "TEXT_HTTP_MATCH_030" : room != null && (room.State != "OPEN" || !string.IsNullOrEmpty(room.MatchId)) ? "TEXT_LOBBY_ROOM_JOIN_CLOSED" : surface.session.IsPartyRoomEntry(room) ? "TEXT_HTTP_JOIN_PARTY_PASSWORD" : "TEXT_HTTP_MATCH_089");
            cooldown.Text = seconds > 0 ? FixedLobbyCopy.F("TEXT_HTTP_MATCH_091", seconds) : "";
            cooldown.Visibility = seconds > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The error frame is hidden while a join is pending or when there is no error text.
            errorFrame.Visibility = string.IsNullOrEmpty(error.Text) || pending ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Repeats Update's checks, because Return or a click can arrive after the room, party or
        /// match has changed.
        /// </summary>
        public async Task SubmitAsync() {
            var room = target();
            if (pending || !sameMatch() || surface.session.PartyAdmissionKey(room) != admissionKey
                || !surface.CanEnterRoom(room)
                || !FixedLobbySession.ValidPassword(password.Text)) return;
            // Pending is set, the old error cleared and the prompt refreshed before awaiting, so
            // the controls are disabled and show the processing label.
            pending = true;
            error.Text = "";
            update();
            var secret = password.Text;
            try {
                var body = new Dictionary<string, object>();
                body["password"] = secret;
                await surface.session.JoinRoomAsync(room, body, surface.RoomEntryAbandonMatch);
                // Success is judged by the session now being in this room; only then is the
                // password kept as confirmed and the modal closed.
                if (surface.session.Room != null && surface.session.Room.Summary.Id == id) {
                    surface.confirmedRoomPassword = secret;
                    surface.CloseDesktopModal();
                }
            } catch (Exception exception) {
                var requestException = exception as MatcherRequestException;
                if (requestException != null && requestException.Code == "CLIENT_OUTDATED") {
                    error.Text = surface.LobbyMapJoinNotice();
                    surface.ReportReplicaError(error.Text);
                    surface.RefreshMap();
                } else {
                    string text;
                    // A leave cooldown leaves the error empty, so the frame stays collapsed.
                    if (requestException == null || requestException.Code != "LEAVE_COOLDOWN") {
                        // Fallback chain: party-specific text, then the server message, then the
                        // message of an InvalidOperationException, then a fixed localized message.
                        text = FixedLobbyCopy.PartyRequestError(requestException) ?? ((requestException != null && requestException.ServerMessage.Length > 0) ? requestException.ServerMessage : ((exception is InvalidOperationException) ? exception.Message : L.T("大厅操作未完成，请刷新后重试。")));
                    } else {
                        text = "";
                    }
                    error.Text = text;
                }
                // Failures that are not request errors are logged with the code "local".
                Log.Error("lobby", "private_join_failed", requestException == null ? "local" : requestException.Code, exception);
            } finally {
                pending = false;
                update();
                surface.Render();
            }
        }

        public void OnPasswordChanged(object sender, TextChangedEventArgs e) {
            update();
        }

        public async void OnPasswordKeyDown(object sender, KeyEventArgs e) {
            if (e.Key != Key.Return || !accept.IsEnabled) return;
            e.Handled = true;
            await submit();
        }

        /// <summary>
        /// False once the room leaves the snapshot. While a join is in flight it stays true so the
        /// prompt is kept. Otherwise it fails on a changed match, a changed admission key, or an
        /// active match with nothing to abandon.
        /// </summary>
        public bool StillJoinable() {
            if (target() == null) return false;
            if (pending) return true;
            if (!sameMatch() || surface.session.PartyAdmissionKey(target()) != admissionKey || (surface.session.ActiveMatch && matchToAbandon == null))
                return false;
            var current = surface.session.Room;
            // Joinable when in no room, or in another room that is open with no match, or whose
            // match is the one this join may abandon.
            return current == null || (current.Summary.Id != id && (current.State == "OPEN" && string.IsNullOrEmpty(current.MatchId) || matchToAbandon != null && current.MatchId == matchToAbandon));
        }

        public void OnLoaded(object sender, RoutedEventArgs e) {
            password.Focus();
            password.SelectAll();
        }
    }

    private sealed partial class ReadyRoster
    {
        public FixedRoomMember[] members;
        public FixedLobbySurface surface;
        public FixedLobbyRoom room;

        /// <summary>
        /// Builds a member entry from a ready-check player. Name and rating come from the matching
        /// room member when there is one; otherwise the name is looked up from the id, falling back
        /// to the id itself, and the rating is null. Ready and pending state always come from the
        /// ready-check entry.
        /// </summary>
        public FixedRoomMember ToMember(FixedReadyPlayer p) {
            FixedRoomMember existing = room.Members.FirstOrDefault((FixedRoomMember m) => m.Id == p.Id);
            return new FixedRoomMember {
                Id = p.Id,
                Name = existing != null ? existing.Name : PublicSteamAvatars.FromDotaId(p.Id) ?? p.Id,
                IsSelf = p.IsSelf,
                Rating = existing != null ? existing.Rating : null,
                Ready = p.Ready,
                ReadyPending = p.Pending
            };
        }
    }
}
}

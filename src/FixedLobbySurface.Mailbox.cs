/*
 * Holds the mailbox and party-command parts of the lobby surface, plus small helper types for
 * friend, player, seat and portrait tiles. Mailbox entries are built from the session snapshot:
 * the announcement first, then notices newest first. A notice counts as read once its id is in a
 * local set capped at 512 ids, while the announcement's unread flag lives in the session. Every
 * read request and party command captures the current mailbox or party scope before awaiting. If
 * the surface stopped or that scope changed in the meantime, the result is dropped, so a late
 * reply never updates a newer mailbox or modal. After each button action the surface redraws
 * through Render.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Forms.Integration;
using System.Windows.Media.Imaging;
using FormsPanel = System.Windows.Forms.Panel;
using LegacySystemFonts = System.Drawing.SystemFonts;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfCursor = System.Windows.Input.Cursor;
using WpfCursors = System.Windows.Input.Cursors;
using WpfBitmap = System.Windows.Controls.Image;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfImage = System.Windows.Controls.Image;

namespace SelreRa
{
    public sealed partial class FixedLobbySurface : UserControl, IDisposable
    {
        /// <summary>
        /// Creates the mailbox view on the first call and caches it in mailboxWorkspace, so later
        /// calls return the same instance. Its four delegates read the entries, mark one entry
        /// read, mark all read, and report the current scope, which is null once the surface has
        /// stopped.
        /// </summary>
        internal DesktopMailboxView MailboxWorkspace()
        {
            if (mailboxWorkspace != null)
                return mailboxWorkspace;
            var view = new DesktopMailboxView(ReadMailboxEntries, MarkMailboxEntryReadAsync, ReadAllMailboxEntriesAsync, () => stopped ? null : session.MailboxScope);
            mailboxWorkspace = view;
            // Holds the lifetime registration so that deactivation can dispose it; a default
            // registration does nothing when disposed, so going inactive before any activation is
            // harmless.
            var ended = new CancellationTokenRegistration();
            view.ActivityChanged += active =>
            {
                // Session handlers are attached only while the view is active and removed when it
                // goes inactive, so a hidden view does not refresh on every session change.
                if (active)
                {
                    session.Changed += view.Refresh;
                    session.MailboxScopeChanged += view.Refresh;
                    // The lifetime token may be cancelled on any thread, so the callback
                    // invalidates the view directly only when already on its dispatcher, and
                    // otherwise queues the call at Send priority.
                    ended = session.MailboxLifetime.Register(() =>
                    {
                        if (view.Dispatcher.CheckAccess())
                            view.Invalidate();
                        else
                            view.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, (Action)view.Invalidate);
                    });
                }
                else
                {
                    session.Changed -= view.Refresh;
                    session.MailboxScopeChanged -= view.Refresh;
                    ended.Dispose();
                }
            };
            return view;
        }
        /// <summary>
        /// Does nothing until MailboxWorkspace has created the view.
        /// </summary>
        internal void ClearMailboxWorkspace()
        {
            mailboxWorkspace?.Invalidate();
        }
        /// <summary>
        /// Returns an empty array when there is no platform mailbox. Otherwise the announcement
        /// comes first when its text is not blank, then the notices in reverse snapshot order; for
        /// example, notices [A, B, C] give announcement, C, B, A.
        /// </summary>
        private MailboxEntry[] ReadMailboxEntries()
        {
            if (!HasPlatformMailbox) return new MailboxEntry[0];
            var entries = new List<MailboxEntry>();
            var snapshot = session.Snapshot;
            if (!string.IsNullOrWhiteSpace(snapshot.Remote.Announcement))
                entries.Add(new MailboxEntry { Id = "announcement-" + session.Map + "-" + snapshot.Remote.Zone + "-" + snapshot.Remote.AnnouncementVersion, Title = L.T("大厅公告"), Body = snapshot.Remote.Announcement, Unread = session.AnnouncementUnread, AnnouncementVersion = snapshot.Remote.AnnouncementVersion });
            // A null notice array is treated as empty.
            foreach (var n in (snapshot.Notices ?? new FixedLobbyNotice[0]).Reverse())
            {
                var token = ServerNoticeToken(n);
                entries.Add(new MailboxEntry
                {
                    Id = n.Id,
                    Title = string.IsNullOrWhiteSpace(n.Title) ? (token == null ? n.Type : FixedLobbyCopy.T(token)) : n.Title,
                    Body = string.IsNullOrWhiteSpace(n.Body) ? (token == null ? n.Reason : FixedLobbyCopy.T(token)) : n.Body,
                    Unread = !mailboxRead.Contains(n.Id)
                });
            }
            return entries.ToArray();
        }
        /// <summary>
        /// Records every notice as read locally without any server call; the announcement is
        /// skipped because its state lives in the session. The task is always already complete.
        /// </summary>
        private Task ReadAllMailboxEntriesAsync()
        {
            if (!HasPlatformMailbox) return Task.FromResult(false);
            foreach (var entry in ReadMailboxEntries().Where(item => item.AnnouncementVersion == null))
                MarkMailboxRead(entry.Id);
            return Task.FromResult(false);
        }
        /// <summary>
        /// Clears and rebuilds the list on every call: announcement text with its button, one row
        /// per notice newest first, a mark-all button while any notice is unread, and a placeholder
        /// when there is nothing to show.
        /// </summary>
        internal void DisplayMailbox(StackPanel list)
        {
            list.Children.Clear();
            if (!HasPlatformMailbox)
            {
                list.Children.Add(DesktopText(L.T("暂无平台消息"), 14, ElectronDesktopTheme.Muted));
                return;
            }
            var snapshot = session.Snapshot;
            var items = snapshot.Notices ?? new FixedLobbyNotice[0];
            var hasAnnouncement = !string.IsNullOrWhiteSpace(snapshot.Remote.Announcement);
            var listScope = new MailboxListScope { items = items, owner = this, list = list };
            if (hasAnnouncement)
            {
                var announcement = DesktopText(snapshot.Remote.Announcement, 14, ElectronDesktopTheme.Ink, false);
                announcement.TextWrapping = TextWrapping.Wrap;
                list.Children.Add(announcement);
                if (session.AnnouncementUnread)
                {
                    // The version is captured when the list is built, so a click claims the
                    // version that was displayed even if the snapshot changes before the click.
                    var version = snapshot.Remote.AnnouncementVersion;
                    var mark = MailboxButton("标为已读");
                    mark.Click += new AnnouncementScope { mailbox = listScope, version = version, mark = mark }.MarkAnnouncementRead;
                    list.Children.Add(mark);
                }
            }
            foreach (var n in items.Reverse())
            {
                var token = ServerNoticeToken(n);
                var title = string.IsNullOrWhiteSpace(n.Title) ? (token == null ? n.Type : FixedLobbyCopy.T(token)) : n.Title;
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
                // Copied into a local so each row's handler keeps its own notice id.
                var id = n.Id;
                if (!mailboxRead.Contains(id))
                {
                    var read = MailboxButton("标为已读");
                    DockPanel.SetDock(read, Dock.Right);
                    read.Click += new NoticeScope { mailbox = listScope, id = id }.MarkRead;
                    row.Children.Add(read);
                }
                // The body goes on a new line only when it is not blank and differs from the
                // title; title X with body X shows X, with body Y shows X, newline, Y.
                var text = DesktopText(title + (string.IsNullOrWhiteSpace(n.Body) || n.Body == title ? "" : "\n" + n.Body), 14, ElectronDesktopTheme.Ink, false);
                text.TextWrapping = TextWrapping.Wrap;
                row.Children.Add(text);
                list.Children.Add(row);
            }
            // items is the array captured when the list was built, so mark-all works over those
            // notices, not a later snapshot.
            if (items.Any(n => !mailboxRead.Contains(n.Id)))
            {
                var all = MailboxButton("全部标为已读");
                all.Click += listScope.MarkAllRead;
                list.Children.Add(all);
            }
            if (!hasAnnouncement && items.Length == 0)
                list.Children.Add(DesktopText(L.T("暂无平台消息"), 14, ElectronDesktopTheme.Muted));
        }
        private static Button MailboxButton(string label) => new() { Content = L.T(label), Style = ElectronDesktopTheme.Style("Button"), HorizontalAlignment = HorizontalAlignment.Right };
        /// <summary>
        /// Duplicates return early, so the queue holds each id once. When the 513th distinct id is
        /// added, the count reaches 513 and the oldest id is dequeued and removed from the set,
        /// keeping 512.
        /// </summary>
        private void MarkMailboxRead(string id)
        {
            if (!mailboxRead.Add(id))
                return;
            mailboxReadOrder.Enqueue(id);
            while (mailboxReadOrder.Count > 512)
                mailboxRead.Remove(mailboxReadOrder.Dequeue());
        }
        /// <summary>
        /// Redraws only when the control becomes visible.
        /// </summary>
        private void Root_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) { if (IsVisible) Render(); }
        private void Host_SizeChanged(object sender, SizeChangedEventArgs e) { ArrangeStandaloneParty(); ArrangeReplicaDialogs(); }
        /// <summary>
        /// The key changes when any displayed field changes, while ChatId identifies the message by
        /// id alone.
        /// </summary>
        private static string ChatKey(FixedLobbyChat m) => m.Id + ":" + m.Name + ":" + m.Badge + ":" + m.BadgeColor + ":" + m.Text;
        private static string ChatId(FixedLobbyChat m) => m.Id;
        private static bool Owner(FixedRoomMember m) => m.Owner;
        /// <summary>
        /// Whitespace counts as text; a null value throws because Length is read.
        /// </summary>
        private static bool HasText(string value) => value.Length > 0;
        /// <summary>
        /// Static, so the cache is shared by every surface instance.
        /// </summary>
        private static readonly Dictionary<string, BitmapSource> desktopAssets = new();

        /// <summary>
        /// Refresh raises Changed so that a PartyFriendTile bound to this entry can update its row.
        /// </summary>
        internal sealed class FriendEntry
        {
            internal FixedLobbySurface Owner;
            internal PartyFriend Friend;
            internal FixedActivePlayer Player;
            internal bool Actionable;
            internal bool PresenceKnown;
            internal event Action Changed;
            internal void Refresh() { Changed?.Invoke(); }
        }
        public sealed class PartyFriendTile : ContentControl
        {
            private FriendEntry entry;
            private Action update;
            public PartyFriendTile()
            {
                // On each data-context change the tile unhooks the previous update handler, asks
                // the owner to build a new row through FriendRow, which hands back an update
                // delegate, and subscribes that delegate to the new entry. Any other data context
                // leaves the tile empty.
                DataContextChanged += (_, _) =>
                {
                    if (entry != null)
                        entry.Changed -= update;
                    entry = DataContext as FriendEntry;
                    update = null;
                    Content = entry == null ? null : entry.Owner.FriendRow(entry, out update);
                    if (entry != null)
                        entry.Changed += update;
                };
            }
        }
        private sealed class ActiveEntry { public FixedLobbySurface Owner; public FixedActivePlayer Player; public string Heading, Name; public bool ColumnHeader; }
        public sealed class ActivePlayerTile : ContentControl
        {
            public ActivePlayerTile()
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch;
                VerticalContentAlignment = VerticalAlignment.Stretch;
                HorizontalAlignment = HorizontalAlignment.Stretch;
                // Content is rebuilt only when the data context changes; any context other than an
                // ActiveEntry gives null content.
                DataContextChanged += (_, _) => Content = (DataContext as ActiveEntry)?.Owner.ActiveContent(DataContext as ActiveEntry);
            }
        }
        private sealed class DraftState { public string Original, Value; }
        private sealed class ChatMemberRow { internal TextBlock Author, Body; internal string SteamId; internal bool Loading; }
        private sealed class DesktopSeat { internal Border Host; internal int Team, Slot, Number; internal string Signature; }
        private sealed class DesktopDockSeat { internal Button Button; internal Border Portrait; internal TextBlock Name, Role; internal string AvatarKey; }
        private sealed class UpstreamRoomColumn : Border { internal string Chrome; internal Action<FixedLobbyRoom> Refresh; }
        private sealed class ReplicaRoomMode : Grid { internal Action<FixedLobbyRoom> Refresh; }
        private sealed class ReadyPortrait
        {
            internal Border Frame, Mark;
            internal System.Windows.Shapes.Path MarkIcon;
            internal string MarkState;
            internal TextBlock Rating;
            internal Image Avatar;
            internal FrameworkElement Tile;
            internal BitmapSource Color, Unavailable;
            internal bool Unknown;
            /// <summary>
            /// Does nothing until Color is set. The unavailable image is derived from Color the
            /// first time it is needed and then reused.
            /// </summary>
            internal void Apply()
            {
                if (Color == null)
                    return;
                if (Unknown && Unavailable == null)
                    Unavailable = ReadyUnavailableImage(Color);
                Avatar.Source = Unknown ? Unavailable : Color;
            }
        }
        /// <summary>
        /// Refuses without a request, showing the refresh message and returning false, when the
        /// party cannot be written, the session rejects the action, or targetIsCurrent reports a
        /// changed target; a null targetIsCurrent skips that last check.
        /// </summary>
        private async Task<bool> SubmitPartyCommandAsync(string action, string target, string offerId, Func<bool> targetIsCurrent)
        {
            if (!CanWriteParty || !session.CanPartyAction(action, target, offerId) || targetIsCurrent != null && !targetIsCurrent())
            {
                SetPartyFeedback("队伍状态已变化，请刷新后重试。", true);
                UpdatePartyPresentation();
                return false;
            }
            var scope = CurrentPartyScope;
            var frame = partyModal.Child;
            var generation = partyTargetGeneration;
            // True only while the surface runs, the party scope and target generation are
            // unchanged and the modal still shows the same frame; feedback and closing happen only
            // then, so a reply for an older modal or target cannot overwrite a newer one.
            Func<bool> currentPresentation = () => !stopped && scope == CurrentPartyScope && generation == partyTargetGeneration && ReferenceEquals(frame, partyModal.Child);
            var success = false;
            var current = false;
            // partySending stays set for the whole command and is cleared in finally; the old
            // feedback key is dropped before sending.
            partySending = true;
            partyFeedbackKey = null;
            try
            {
                await Act(async () =>
                {
                    try
                    {
                        success = await session.PartyCommandAsync(action, target, offerId, targetIsCurrent);
                        if (currentPresentation())
                        {
                            // Success picks a key by action (invite, request, block, or a generic
                            // done key); failure shows the refresh message as an error.
                            SetPartyFeedback(!success ? "队伍状态已变化，请刷新后重试。" :
                                action == "invite" ? "TEXT_MATCH_PARTY_INVITED" : action == "request" ? "TEXT_MATCH_PARTY_REQUESTED" : action == "block" ? "TEXT_MATCH_PARTY_BLOCKED" : "TEXT_MATCH_PARTY_DONE", !success);
                        }
                    }
                    catch (MatcherRequestException cause)
                    {
                        if (currentPresentation())
                        {
                            SetPartyFeedback(PartyError(cause), true);
                            // Remembers whether the server may have applied the write despite the
                            // error.
                            partyAwaitingRead = cause.WriteOutcomeUnknown;
                        }
                        Log.Info("lobby", "party_command_failed", cause.Code);
                    }
                }, true);
            }
            finally
            {
                // Checked once more after the command, so the method returns true and closes the
                // modal only when it succeeded and is still current; a success after the user
                // switched target returns false and leaves the modal open.
                current = currentPresentation();
                if (success && current)
                    ClosePartyModal(true);
                partySending = false;
                if (!stopped)
                    UpdatePartyPresentation();
            }
            return success && current;
        }

        /// <summary>
        /// Reads the commerce identity from the session, then opens a Steam client page using its
        /// ClientPath and a fixed page path.
        /// </summary>
        private async Task OpenSteamProfileAsync()
        {
            var identity = await session.ReadCommerceIdentityAsync();
            Steam.OpenClientPage(identity.ClientPath, "nav/games/details/570");
        }
    }
}

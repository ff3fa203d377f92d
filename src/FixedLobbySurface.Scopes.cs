/*
 * Holds several small pieces of the lobby surface: ready-check sound playback, handler scopes for
 * ready-check answers, mailbox and announcement read marks and player kicks, plus a fixed colour
 * palette and a membership parser. Most scopes are small objects that capture what a button
 * handler needs, such as the owning surface, a list panel, or a round or player id, and call back
 * into the surface's session, which holds the room and mailbox state. The asynchronous paths
 * re-check the stopped flag, the visible layer and the current room or round after each await, so
 * a late result does not act on a screen the user has left. Membership parsing turns store rows
 * into a UTC expiry and a refresh time two minutes after the given clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Media;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using HandyControl.Controls;
using HandyControl.Data;
using HandyControl.Tools;
using HandyControl.Tools.Extension;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCell = System.Windows.Controls.DataGridCell;
using MessageBox = System.Windows.MessageBox;
using MenuItem = System.Windows.Controls.MenuItem;
using ProgressBar = System.Windows.Controls.ProgressBar;
using RadioButton = System.Windows.Controls.RadioButton;
using Separator = System.Windows.Controls.Separator;
using TabControl = System.Windows.Controls.TabControl;
using TabItem = System.Windows.Controls.TabItem;
using TextBox = System.Windows.Controls.TextBox;
using Clipboard = System.Windows.Clipboard;
using ToolTip = System.Windows.Controls.ToolTip;
using TextBlock = System.Windows.Controls.TextBlock;
using Microsoft.Win32;
using QRCoder;
using System.Windows.Forms.Integration;
using WinFormsPanel = System.Windows.Forms.Panel;
using WinFormsPictureBox = System.Windows.Forms.PictureBox;
using WinFormsDockStyle = System.Windows.Forms.DockStyle;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace SelreRa
{
    public sealed partial class FixedLobbySurface : UserControl, IDisposable
    {
        /// <summary>
        /// Plays at most once per ready-check round. lastReadySoundRound is set before the sound
        /// loads, so a second call for the same round returns early even while the first is still
        /// loading or has failed. Loading and playing both run off the UI thread, and failures are
        /// only logged.
        /// </summary>
        async void PlayReadyCheckSound()
        {
            Func<byte[]> load = LoadReadyCheckSound;
            // The sound plays only while the layer is visible and its Tag holds the ready-check
            // view value.
            if (load == null || stopped || !matchLayer.IsVisible || !Equals(matchLayer.Tag, "replica-ready"))
                return;
            // A null round means no sound is pending.
            string round = session.PendingReadySoundRound;
            if (round == null || lastReadySoundRound == round)
                return;
            lastReadySoundRound = round;
            byte[] wave = null;
            try
            {
                // If the loader throws, wave stays null and the system exclamation sound plays
                // instead.
                wave = await Task.Run(load);
            }
            catch (Exception ex)
            {
                Log.Info("lobby", "ready_sound_unavailable", ex.GetType().Name);
            }
            // Checked again after the await because the layer may have closed or a new round may
            // have started while loading. A changed round skips playback.
            if (stopped || !matchLayer.IsVisible || !Equals(matchLayer.Tag, "replica-ready") || session.PendingReadySoundRound != round)
                return;
            try
            {
                await Task.Run(delegate
                {
                    if (wave == null)
                    {
                        SystemSounds.Exclamation.Play();
                        return;
                    }
                    using (MemoryStream audioStream = new MemoryStream(wave))
                    using (SoundPlayer player = new SoundPlayer(audioStream))
                    {
                        // PlaySync blocks the worker thread until the clip ends, so the streams
                        // are disposed only after playback.
                        player.PlaySync();
                    }
                });
            }
            catch (Exception ex2)
            {
                Log.Info("lobby", "ready_sound_playback_failed", ex2.GetType().Name);
            }
        }

        /// <summary>
        /// Throws OperationCanceledException when the caller's current check fails, there is no
        /// platform mailbox, or the entry is no longer in the mailbox. Callers can then treat a
        /// stale click as cancelled.
        /// </summary>
        async Task MarkMailboxEntryReadAsync(MailboxEntry entry, Func<bool> current)
        {
            if (!current() || !HasPlatformMailbox || !ReadMailboxEntries().Any(delegate(MailboxEntry item)
                {
                    return item.Id == entry.Id;
                }))
                throw new OperationCanceledException();
            // Entries without an announcement version are plain notices, marked read through
            // MarkMailboxRead.
            if (!entry.AnnouncementVersion.HasValue)
            {
                MarkMailboxRead(entry.Id);
                return;
            }
            // An announcement is marked read only while it is still the version the remote
            // snapshot carries. For example, entry version 3 against remote version 4 cancels.
            if (session.Snapshot.Remote.AnnouncementVersion != entry.AnnouncementVersion.Value)
                throw new OperationCanceledException();
            await session.MarkScopedAnnouncementReadAsync(session.MailboxScope, entry.AnnouncementVersion.Value, current);
        }

        /// <summary>
        /// Captures one ready-check round for its buttons.
        /// </summary>
        sealed class ReadyCheckScope
        {
            public FixedLobbySurface lobby;
            public string round;
            public Func<bool, Task> respond;
            public Button yes;
            /// <summary>
            /// Sends the answer only while the room's ready check still matches the captured round.
            /// Otherwise it completes with false and sends nothing. The room read here is the one
            /// the command is sent for.
            /// </summary>
            public Task Respond(bool accept)
            {
                FixedLobbyRoom current = lobby.session.Room;
                if (current == null || current.ReadyCheckId != round)
                    return Task.FromResult(false);
                return lobby.Act(delegate
                    {
                        return lobby.session.CommandAsync(current, "ready", new Dictionary<string, object> {
                            { "readyCheckId", round },
                            { "accept", accept }
                        });
                    }, true);
            }
            /// <summary>
            /// Accept and Decline go through the respond delegate set on the scope, not straight to
            /// Respond.
            /// </summary>
            public Task Accept()
            {
                return respond(true);
            }
            public Task Decline()
            {
                return respond(false);
            }
            /// <summary>
            /// Focuses the accept button when it is visible and enabled, otherwise the critical
            /// layer, so focus does not land on a hidden or disabled button. It does nothing once
            /// stopped or after the ready view closes.
            /// </summary>
            public void FocusDefault()
            {
                if (!lobby.stopped && Equals(lobby.matchLayer.Tag, "replica-ready"))
                {
                    if (yes.IsVisible && yes.IsEnabled)
                    {
                        yes.Focus();
                    }
                    else
                    {
                        lobby.criticalLayer.Focus();
                    }
                }
            }
        }

        sealed class MailboxListScope
        {
            public FixedLobbyNotice[] items;
            public FixedLobbySurface owner;
            public StackPanel list;
            /// <summary>
            /// Marks only the notices captured when the list was built, then redraws the list.
            /// </summary>
            public void MarkAllRead(object sender, RoutedEventArgs e)
            {
                foreach (FixedLobbyNotice item in items)
                {
                    this.owner.MarkMailboxRead(item.Id);
                }
                this.owner.DisplayMailbox(this.list);
            }
        }

        sealed class AnnouncementScope
        {
            public MailboxListScope mailbox;
            public int version;
            public Button mark;
            /// <summary>
            /// The button is disabled while the request runs, so repeat clicks send one request. It
            /// is re-enabled only on failure, when the error text is appended under the list.
            /// </summary>
            public async void MarkAnnouncementRead(object sender, RoutedEventArgs e)
            {
                mark.IsEnabled = false;
                try
                {
                    // If the announcement version changed since the list was drawn, nothing is
                    // sent and the list is just redrawn. Cancellation is swallowed with no
                    // message.
                    if (mailbox.owner.HasPlatformMailbox && mailbox.owner.session.Snapshot.Remote.AnnouncementVersion == version)
                        await mailbox.owner.session.MarkAnnouncementReadAsync();
                    mailbox.owner.DisplayMailbox(mailbox.list);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    mark.IsEnabled = true;
                    mailbox.list.Children.Add(FixedLobbySurface.DesktopText(ex.Message, 13, ElectronDesktopTheme.Dire, false));
                }
            }
        }

        sealed class NoticeScope
        {
            public MailboxListScope mailbox;
            public string id;
            /// <summary>
            /// Marks one notice read and redraws the same list panel.
            /// </summary>
            public void MarkRead(object sender, RoutedEventArgs e)
            {
                this.mailbox.owner.MarkMailboxRead(this.id);
                this.mailbox.owner.DisplayMailbox(this.mailbox.list);
            }
        }

        /// <summary>
        /// Flag values, so Invite | Request (3) means both at once.
        /// </summary>
        [Flags]
        enum PartyTargetAction
        {
            None = 0,
            Invite = 1,
            Request = 2
        }

        sealed class KickScope
        {
            public string id;
            public string player;
            public Func<bool> context;
            public Button confirm;
            public FixedLobbySurface owner;
            /// <summary>
            /// True only while the session is still in the captured room, as owner, in state OPEN.
            /// There must be no queue, ready check, match id or active match, and the player must
            /// be a member other than the local player. For example, once a ready check starts,
            /// ReadyCheckId is non-empty and the kick is refused.
            /// </summary>
            public bool CanKick()
            {
                return this.owner.session.Room != null &&
                    this.owner.session.Room.Summary.Id == this.id &&
                    this.owner.session.Owner &&
                    this.owner.session.Room.State == "OPEN" &&
                    !this.owner.session.Room.Queued &&
                    string.IsNullOrEmpty(this.owner.session.Room.ReadyCheckId) &&
                    string.IsNullOrEmpty(this.owner.session.Room.MatchId) &&
                    !this.owner.session.ActiveMatch &&
                    this.owner.session.Room.Members.Any(delegate(FixedRoomMember m)
                    {
                        return m.Id == this.player && !m.IsSelf;
                    });
            }
            /// <summary>
            /// Repeats the context and Editable checks because state may change while the dialog is
            /// open. The modal closes before the kick command is sent.
            /// </summary>
            public async Task ConfirmAsync()
            {
                if (!this.context() || !this.owner.session.Editable) return;
                this.owner.CloseDesktopModal();
                await this.owner.Act(Kick, true, false);
            }
            /// <summary>
            /// Applies the same context and Editable checks that ConfirmAsync uses before kicking.
            /// </summary>
            public void RefreshConfirm()
            {
                this.confirm.IsEnabled = this.context() && this.owner.session.Editable;
            }
            /// <summary>
            /// Reads session.Room at call time, so the command targets whatever room the session
            /// holds then.
            /// </summary>
            public Task Kick()
            {
                return this.owner.session.CommandAsync(this.owner.session.Room, "kick", new Dictionary<string, object> { { "playerId", this.player } });
            }
        }
    }

    /// <summary>
    /// Static brushes shared by every control that uses the lobby palette, created once when the
    /// type is first used.
    /// </summary>
    internal static class FixedLobbyTheme
    {
        internal static readonly Brush Ground = ModernControls.Brush("#101317");
        internal static readonly Brush Panel = ModernControls.Brush("#191E24");
        internal static readonly Brush Line = ModernControls.Brush("#323B44");
        internal static readonly Brush Ink = ModernControls.Brush("#EDF0F4");
        internal static readonly Brush Muted = ModernControls.Brush("#AFBAC5");
        internal static readonly Brush Brass = ModernControls.Brush("#DBB876");
        internal static readonly Brush Current = ModernControls.Brush("#30302A");
        internal static readonly Brush Hover = ModernControls.Brush("#252C34");
        internal static readonly Brush Radiant = ModernControls.Brush("#71CBA3");
        internal static readonly Brush Dire = ModernControls.Brush("#E48A86");
        internal static readonly Brush RadiantBand = ModernControls.Brush("#223831");
        internal static readonly Brush DireBand = ModernControls.Brush("#3A2B30");
        internal static readonly Brush MatchAction = ModernControls.Brush("#315B3C");
    }

    internal sealed class LobbyMembership
    {
        internal DateTime RedUntilUtc;
        internal DateTime RefreshUtc;
        /// <summary>
        /// Compares against the live clock, so it turns false once the expiry passes, without
        /// parsing again.
        /// </summary>
        internal bool IsRed { get { return RedUntilUtc > DateTime.UtcNow; } }

        /// <summary>
        /// Throws InvalidDataException for data about another game, mode or player. Otherwise it
        /// keeps the latest qualifying expiry that is later than now. With no such row, RedUntilUtc
        /// stays DateTime.MinValue and IsRed is false.
        /// </summary>
        internal static LobbyMembership Parse(IDictionary<string, object> data, string steamId, DateTime now)
        {
            if (CommerceData.Text(data, "game") != "zenrilia" || CommerceData.Text(data, "mode") != "dota") throw new InvalidDataException("Membership scope mismatch");
            var player = CommerceData.Object(data, "player");
            if (CommerceData.Text(player, "platformId") != steamId) throw new InvalidDataException("Membership player mismatch");
            var latest = DateTime.MinValue;
            foreach (IDictionary<string, object> row in CommerceData.Rows(player, "vip").OfType<IDictionary<string, object>>())
            {
                IDictionary<string, object> tier = CommerceData.Object(row, "tier");
                string code = CommerceData.Text(tier, "code");
                string type = CommerceData.Text(row, "type");
                // The type is read from three spellings in turn, and the first non-empty one is
                // used.
                if (type.Length == 0) type = CommerceData.Text(row, "productType");
                if (type.Length == 0) type = CommerceData.Text(row, "product_type");
                // A row qualifies by tier code BIG or SUPREME, or by type BIG_MONTHLY_CARD.
                if (code != "BIG" && code != "SUPREME" && type != "BIG_MONTHLY_CARD") continue;
                string expirationText = CommerceData.Text(row, "expiredAt");
                if (expirationText.Length == 0) expirationText = CommerceData.Text(row, "expired_at");
                DateTime expires;
                // A timestamp without a zone is taken as UTC, and every result is converted to
                // UTC. Unparsable or past dates are skipped. For example, rows expiring at 10:00
                // and 12:00 UTC with now at 11:00 give 12:00.
                if (DateTime.TryParse(expirationText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out expires) && expires > now && expires > latest) latest = expires;
            }
            // RefreshUtc is the passed-in now plus two minutes. For example, 11:00 gives 11:02.
            return new LobbyMembership { RedUntilUtc = latest, RefreshUtc = now.AddMinutes(2) };
        }
    }
}

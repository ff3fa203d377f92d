/*
 * The lobby surface's notification layers and lower-dock bulletin. InstallReplicaNotifications
 * stacks the match dialog, the kicked dialog and the critical layer (with the server and penalty
 * toasts) over the lobby. UpdateReplicaNotices turns each new snapshot notice into a toast, or into
 * the kicked dialog for a removal by the owner; PresentReplicaNotifications shows what is pending
 * and hides a toast once its time is up. The bulletin previews the platform announcement and
 * switches between the room board and the player list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SelreRa
{
    public sealed partial class FixedLobbySurface
    {
        private void InstallReplicaNotifications()
        {
            matchLayer.Background = kickedLayer.Background = ElectronDesktopTheme.DialogScrim;
            layers.Children.Add(matchLayer);
            layers.Children.Add(kickedLayer);
            foreach (Border toast in new[] { serverToastLayer, penaltyToastLayer })
            {
                toast.HorizontalAlignment = HorizontalAlignment.Center;
                toast.VerticalAlignment = VerticalAlignment.Top;
                toast.Margin = new Thickness(24, 72, 24, 0);
                toast.Padding = new Thickness(16, 10, 16, 10);
                toast.CornerRadius = new CornerRadius(8);
                toast.Background = ElectronDesktopTheme.Raised;
                toast.BorderThickness = new Thickness(1);
                criticalLayer.Children.Add(toast);
            }
            layers.Children.Add(criticalLayer);
            notificationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            notificationTimer.Tick += delegate { PresentReplicaNotifications(); };
        }

        /// <summary>
        /// Notices already seen are skipped (the last 256 ids are remembered). A kicked notice opens
        /// the kicked dialog once; any other notice becomes a toast with its title.
        /// </summary>
        private void UpdateReplicaNotices()
        {
            if (session.Snapshot == null) return;
            foreach (FixedLobbyNotice notice in session.Snapshot.Notices ?? new FixedLobbyNotice[0])
            {
                if (string.IsNullOrEmpty(notice.Id) || !noticeIds.Add(notice.Id)) continue;
                noticeOrder.Enqueue(notice.Id);
                while (noticeOrder.Count > 256) noticeIds.Remove(noticeOrder.Dequeue());
                if (notice.Type == "kicked")
                {
                    if (!kickedIds.Add(notice.Id)) continue;
                    kickedOrder.Enqueue(notice.Id);
                    while (kickedOrder.Count > 64) kickedIds.Remove(kickedOrder.Dequeue());
                    pendingKicked = true;
                }
                else
                {
                    pendingToastText = string.IsNullOrWhiteSpace(notice.Title) ? notice.Body : notice.Title;
                    pendingToastError = notice.Type == "match_failed" || notice.Type == "ready_check_failed";
                }
            }
            PresentReplicaNotifications();
        }

        private void PresentReplicaNotifications()
        {
            if (stopped || notificationTimer == null) return;
            double now = notificationClock.Elapsed.TotalSeconds;
            if (pendingKicked && kickedLayer.Visibility != Visibility.Visible)
            {
                pendingKicked = false;
                ShowKicked();
            }
            if (!string.IsNullOrEmpty(pendingToastText))
            {
                TextBlock text = DesktopText(pendingToastText, 14, pendingToastError ? ElectronDesktopTheme.Dire : ElectronDesktopTheme.Ink);
                text.TextWrapping = TextWrapping.Wrap;
                text.TextTrimming = TextTrimming.None;
                text.MaxWidth = 520;
                AutomationProperties.SetLiveSetting(text, pendingToastError ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite);
                serverToastLayer.Child = text;
                serverToastLayer.BorderBrush = pendingToastError ? ElectronDesktopTheme.DireBorder : ElectronDesktopTheme.Line;
                serverToastLayer.Visibility = Visibility.Visible;
                pendingToastText = null;
                toastUntil = now + 4;
                toastReading = true;
                notificationTimer.Start();
            }
            else if (toastReading && now >= toastUntil && !serverToastLayer.IsMouseOver)
            {
                toastReading = false;
                serverToastLayer.Visibility = Visibility.Collapsed;
                serverToastLayer.Child = null;
                notificationTimer.Stop();
            }
        }

        private void ShowKicked()
        {
            StackPanel content = new StackPanel();
            content.Children.Add(Text(FixedLobbyCopy.T("TEXT_HTTP_KICK_RECEIVED"), 15));
            kickedConfirm = ReplicaDialogButton(FixedLobbyCopy.T("TEXT_LOBBY_CLOSE"), () => { kickedLayer.Visibility = Visibility.Collapsed; kickedLayer.Child = null; return Task.FromResult(false); }, "primary");
            content.Children.Add(ReplicaDialogActions(kickedConfirm));
            Border frame = ReplicaDialogFrame(L.T("你已被房主移出房间"), "Alert", content, 480);
            DesktopOverlay.Fit(frame, kickedLayer, 24);
            kickedLayer.Child = frame;
            kickedLayer.Visibility = Visibility.Visible;
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => { if (kickedConfirm != null && kickedConfirm.IsVisible) kickedConfirm.Focus(); }));
        }

        /// <summary>The copy key of a notice type, when the copy table has one.</summary>
        private static string ServerNoticeToken(FixedLobbyNotice notice)
        {
            string key = "TEXT_LOBBY_NOTICE_" + (notice.Type ?? "").ToUpperInvariant();
            return FixedLobbyCopy.T(key) == key ? null : key;
        }

        /// <summary>The grey image shown for a player whose ready answer is not known.</summary>
        private static BitmapSource ReadyUnavailableImage(BitmapSource color)
        {
            FormatConvertedBitmap gray = new FormatConvertedBitmap(color, PixelFormats.Gray8, null, 0);
            gray.Freeze();
            return gray;
        }

        private void UpdateUpstreamMetrics()
        {
            foreach (Action update in upstreamMetrics.Values.ToArray()) update();
        }

        private void BuildDesktopBulletin()
        {
            desktopBulletinDock.Style = ElectronDesktopTheme.Style("LobbyDockSurface");
            AutomationProperties.SetAutomationId(desktopBulletinDock, "LobbyBulletinDock");
            DockPanel panel = new DockPanel { Margin = new Thickness(14) };
            desktopBulletinTitle = DesktopText(L.T("大厅公告"), 15, ElectronDesktopTheme.Ink, true);
            DockPanel.SetDock(desktopBulletinTitle, Dock.Top);
            panel.Children.Add(desktopBulletinTitle);
            WrapPanel actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            desktopBulletinRead = DesktopButton(L.T("标为已读"), () => Act(session.MarkAnnouncementReadAsync, true, true), false);
            desktopBulletinRead.Margin = new Thickness(0, 0, 6, 0);
            actions.Children.Add(desktopBulletinRead);
            desktopBulletinPlayersLabel = DesktopText("", 13, ElectronDesktopTheme.Ink);
            desktopBulletinPlayers = DesktopButton(L.T("在线玩家"), () => { SelectDesktopLobbyTab(!desktopShowingPlayers); return Task.FromResult(false); }, false);
            desktopBulletinPlayers.Content = desktopBulletinPlayersLabel;
            actions.Children.Add(desktopBulletinPlayers);
            DockPanel.SetDock(actions, Dock.Bottom);
            panel.Children.Add(actions);
            desktopBulletinPreview = Text("", 13);
            desktopBulletinPreview.Foreground = ElectronDesktopTheme.Muted;
            desktopBulletinPreview.Margin = new Thickness(0, 8, 0, 0);
            desktopBulletinPreview.TextTrimming = TextTrimming.CharacterEllipsis;
            panel.Children.Add(desktopBulletinPreview);
            desktopBulletinDock.Child = panel;
            UpdateDesktopBulletin();
        }

        private void UpdateDesktopBulletin()
        {
            if (desktopBulletinPreview == null) return;
            desktopBulletinPlayersLabel.Text = L.T(desktopShowingPlayers ? "返回房间" : "在线玩家");
            string announcement = session.Snapshot == null ? "" : session.Snapshot.Remote.Announcement;
            desktopBulletinPreview.Text = string.IsNullOrWhiteSpace(announcement) ? L.T("暂无平台消息") : announcement;
            bool unread = session.Snapshot != null && session.AnnouncementUnread;
            desktopBulletinTitle.Foreground = unread ? ElectronDesktopTheme.Gold : ElectronDesktopTheme.Ink;
            desktopBulletinRead.Visibility = unread ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>The leader's menu for a party member: profile, hand over the lead, remove.</summary>
        private void OpenDesktopPartyMember(Button anchor, string id)
        {
            FixedParty party = session.Party;
            FixedPartyMember member = party == null ? null : party.Members.FirstOrDefault(item => item.Id == id);
            if (member == null) return;
            ContextMenu menu = OpenCardMenu(anchor, PlacementMode.Top);
            ModernControls.Add(menu, L.T("Steam 个人资料"), async () => await OpenProfile(id));
            foreach (string item in new[] { "transfer", "kick" })
            {
                string command = item, label = item == "transfer" ? "移交队长" : "移出队伍";
                MenuItem entry = new MenuItem { Header = L.T(label), IsEnabled = CanWriteParty && session.CanPartyAction(command, id) };
                entry.Click += delegate { if (CanWriteParty && session.CanPartyAction(command, id)) ConfirmPartyAction(label, command, member); };
                menu.Items.Add(entry);
            }
            menu.IsOpen = true;
        }

        /// <summary>The mode tile's click shows the rules of the room's mode.</summary>
        private void ShowModeRules(FixedLobbyRoom room)
        {
            ShowMessage(Mode(room.Mode), ReplicaModeTips(room, true));
        }
    }
}

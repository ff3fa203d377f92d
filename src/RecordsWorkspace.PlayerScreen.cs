/*
 * Wires the interactive parts of a player screen. A binding panel turns ElectronBindingFlow
 * snapshots into caption text, a QR image and one action button. Store and wallet helpers use
 * request counters, so stale async work does nothing. A commerce page from a lobby surface is
 * embedded into this grid, and F5 picks the reload that fits the current page. The binding flow is
 * created on the first button click and disposed when the panel frame hides.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NativeClipboard = System.Windows.Clipboard;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using HandyControl.Controls;
using QRCoder;

namespace SelreRa;

internal sealed partial class RecordsWorkspace : Grid
{
    private sealed partial class BindingPanel
    {
        /// <summary>
        /// Maps the snapshot state to a message and a button label, and an empty label hides the
        /// button, as for Bound. The seconds suffix and the QR image appear only in Ready.
        /// </summary>
        public void Render(ElectronBindingSnapshot value)
        {
            // Kept so that Button_Click can decide whether a click stops the running flow or
            // starts a new one.
            current = value.State;
            string message, action;
            switch (current)
            {
                case ElectronBindingState.Loading:
                    message = "正在确认账号并生成绑定码，可取消。";
                    action = "取消";
                    break;
                case ElectronBindingState.Ready:
                    message = "请用小程序扫一扫";
                    action = "隐藏并取消本次绑定";
                    break;
                case ElectronBindingState.Bound:
                    message = "小程序绑定成功。";
                    action = "";
                    break;
                case ElectronBindingState.Expired:
                    message = "绑定码已到期，请重新生成。";
                    action = "重新生成";
                    break;
                case ElectronBindingState.Unavailable:
                    message = "服务暂不提供小程序绑定，可稍后重新检查。";
                    action = "重新检查并生成";
                    break;
                case ElectronBindingState.SignInRequired:
                    message = "本机账号授权未通过，请确认 Steam 已登录，再重新检测。";
                    action = "重新检查并生成";
                    break;
                case ElectronBindingState.Failed:
                    message = "暂时无法确认绑定结果。可重试检查；旧码已隐藏，请勿重复扫码。";
                    action = "重新检查并生成";
                    break;
                default:
                    message = "使用小程序扫一扫，关联这个 Steam 账号。";
                    action = "生成绑定码";
                    break;
            }
            caption.Text = L.T(message) + (current == ElectronBindingState.Ready ? " · " + value.RemainingSeconds + " " + L.T("秒后到期") : "");
            // The image is decoded only when a different byte array arrives, compared by
            // reference. Countdown snapshots that carry the same array therefore don't rebuild the
            // bitmap.
            if (!ReferenceEquals(previousImage, value.QrPng))
            {
                previousImage = value.QrPng;
                code.Source = null;
                if (previousImage != null)
                {
                    using (var stream = new MemoryStream(previousImage, false))
                    {
                        var image = new BitmapImage();
                        image.BeginInit();
                        // OnLoad reads the whole stream during EndInit, so the using block can
                        // dispose the stream right away. Freeze makes the image immutable.
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.StreamSource = stream;
                        image.EndInit();
                        image.Freeze();
                        code.Source = image;
                    }
                }
            }
            code.Visibility = current == ElectronBindingState.Ready ? Visibility.Visible : Visibility.Collapsed;
            button.Content = L.T(action);
            button.Visibility = action.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        public async void Button_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored when currentAccount returns false or the frame is hidden.
            if (!currentAccount() || !frame.IsVisible) return;
            if (flow == null) flow = new ElectronBindingFlow(session, Render);
            // Loading and Ready mean a flow is running, so the button cancels it. Every other
            // state starts a new attempt, passing true only after Failed.
            if (current == ElectronBindingState.Loading || current == ElectronBindingState.Ready)
                await flow.StopAsync();
            else
                await flow.StartAsync(current == ElectronBindingState.Failed);
        }

        public void Frame_VisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Hiding disposes the flow and renders Hidden with no image, which falls to the
            // default case: the caption resets and the QR collapses. The next click builds a fresh
            // flow.
            if (!frame.IsVisible && flow != null)
            {
                flow.Dispose();
                flow = null;
                Render(new ElectronBindingSnapshot(ElectronBindingState.Hidden, null, 0));
            }
        }
    }

    private sealed class WalletReload
    {
        public RecordsWorkspace owner;
        public int request;

        public async Task Reload()
        {
            // Skips the reload if a newer request replaced this one or if a balance or recharge
            // operation is still busy.
            if (!owner.WalletCurrent(request) || owner.walletBalanceBusy || owner.rechargeBusy) return;
            await owner.LoadPageAsync(4);
        }
    }

    private async Task OpenWalletStoreAsync()
    {
        // The counter is bumped before the await, so the finally block can tell whether another
        // store open started meanwhile. Only the latest one refocuses a visible walletStore, and
        // it does so even when OpenStoreAsync throws.
        var request = ++storeRequest;
        try { await libraryController.OpenStoreAsync(); }
        finally { if (request == storeRequest && walletStore is { IsVisible: true }) walletStore.Focus(); }
    }

    private async Task OpenCommercePageAsync(FixedLobbySurface surface, string section)
    {
        // Returns unless page 4 is showing, with no launcher, lobby or support overlay, the
        // workspace not stopped, no web query selected and the surface still open.
        if (page != 4 || LauncherVisible || LobbyVisible || SupportVisible || stopped || webQuerySelected || surface.IsClosed) return;
        AttachLobbySurface(surface);
        var nextStore = surface.GetCommercePage(CloseStorePage);
        // Re-parenting happens only for a different instance. The page is detached from any old
        // panel first, since a WPF element has one parent, then placed at column 1, rows 1 to 3,
        // at z-index 12.
        if (!ReferenceEquals(storePage, nextStore))
        {
            RemoveStoreFromShell();
            if (nextStore.Parent is Panel oldParent) oldParent.Children.Remove(nextStore);
            Grid.SetColumn(nextStore, 1);
            Grid.SetRow(nextStore, 1);
            Grid.SetRowSpan(nextStore, 3);
            System.Windows.Controls.Panel.SetZIndex(nextStore, 12);
            Children.Add(nextStore);
            storePage = nextStore;
            nextStore.UsePlayerCenter();
        }
        // Body and query footer collapse so the store fills the area before Open loads the
        // section.
        body.Visibility = queryFooter.Visibility = Visibility.Collapsed;
        nextStore.Visibility = Visibility.Visible;
        SyncNavigationStyle();
        await nextStore.Open(section);
    }

    private async void Load_Page(object sender, RoutedEventArgs e) =>
        await SelectPageAsync(0);

    private async void Load_LadderPage(object sender, RoutedEventArgs e) =>
        await SelectPageAsync(1);

    private sealed class LaunchAccountReader
    {
        public RecordsWorkspace owner;
        public Func<string> selected;

        public Task<LauncherSteamAccount> Read(bool persist) =>
            Task.Run(() => new WindowsLauncherSteamAccounts().Read(selected(), persist));
    }

    private async void OnPreviewShortcut(object sender, KeyEventArgs e)
    {
        // Bumped on every key press, including non-F5 keys and keys pressed while an overlay is
        // visible.
        ladderInputVersion++;
        if (LauncherVisible || SupportVisible || e.Key != Key.F5) return;
        // Page 0 refreshes matches only once records have loaded, and page 1 rereads the ladder.
        // Pages 2 and 3 reopen personal statistics or reread usage, with the page 3 flag selecting
        // the other usage memory. Handled is set only when a branch applies.
        if (page == 0 && recordsLoaded)
        {
            e.Handled = true;
            await LatestMatchesAsync();
        }
        else if (page == 1)
        {
            e.Handled = true;
            await ReadLadderAsync(false, epoch);
        }
        else if (page == 2 || page == 3)
        {
            e.Handled = true;
            if (statisticsPersonal)
                await OpenPersonalStatisticsAsync(epoch);
            else if (!usageBusy)
                await ReadDesktopUsageAsync(page == 3, UsageMemory(page == 3), epoch, true);
        }
    }

    private async void OnHistorySelectionChanged(object sender, RoutedEventArgs e)
    {
        // Does nothing while choosing or when the selected row isn't a dictionary. Otherwise the
        // row's reportId goes through Int before the report is selected.
        if (choosing || !(matches.SelectedItem is IDictionary<string, object> row)) return;
        await SelectReportAsync(Int(Get(row, "reportId")));
    }

    private async void Refresh_Account(object sender, EventArgs e)
    {
        await WatchAccountAsync();
        // The party inbox is ensured only if no connection is in progress after the account watch
        // finishes.
        if (!connecting)
            await ObservePartyInboxAsync(DisplayedLaunchAccount);
    }

    private sealed partial class RunButton
    {
        /// <summary>
        /// Pairs a button with its workspace and the async action it runs.
        /// </summary>
        public Button button;
        public RecordsWorkspace owner;
        public Func<Task> run;
    }
}

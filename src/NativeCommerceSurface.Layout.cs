/*
 * Drives an in-game store surface with a header (back, refresh, order history and three tab
 * buttons), an account bar, a status line and a body that is redrawn for the current tab. Every
 * tab switch goes through Load, which fetches account, catalog, gift or pass data through the
 * client. After each await it checks that no newer load started before it stores anything and
 * redraws. Action routes every button through Op, which skips a click while a command holds
 * the shared pending flag. One dialog host is reused for confirmations, pass editors and receipts,
 * and closing it puts keyboard focus back.
 */
namespace SelreRa
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;
    internal sealed partial class NativeCommerceSurface : UserControl, IDisposable
    {
        /// <summary>
        /// Hides the shared dialog host and clears the pass-editor state (tag, update callback,
        /// season, saved focus), then picks where focus goes. It prefers the receipt confirm button
        /// when the receipt dialog shows and is not blocked, then the element focused when the
        /// editor opened, then the current tab's navigation button.
        /// </summary>
        private void ClosePassOverlay()
        {
            dialog.Visibility = Visibility.Collapsed;
            dialog.Tag = null;
            passDialogUpdate = null;
            passDialogSeason = "";
            // The saved focus is read before the field is cleared, and the cast is needed because
            // Keyboard.FocusedElement is only an IInputElement.
            var focus = passDialogFocus as UIElement;
            passDialogFocus = null;
            // After disposal the state is still cleared, but focus is left alone.
            if (disposed) return;
            if (receiptDialog.IsVisible)
            {
                if (!receiptBlocked && receiptConfirm != null) receiptConfirm.Focus();
            }
            else if (focus != null && focus.IsVisible && focus.IsEnabled)
            {
                focus.Focus();
            }
            else if (navigation.IsVisible && navigation.Children.Count == 3)
            {
                ((Button)navigation.Children[tab == "shop" ? 0 : tab == "member" ? 1 : 2]).Focus();
            }
        }

        /// <summary>
        /// Reruns the open editor's update callback only while the editor belongs to the current
        /// season on the pass tab. A season change or leaving the tab closes the editor, so it
        /// never shows another season's data.
        /// </summary>
        private void UpdatePassDialog()
        {
            if (passDialogUpdate == null) return;
            if (passDialogSeason != season || tab != "pass") ClosePassEditor();
            else passDialogUpdate();
        }

        /// <summary>
        /// Keeps update in passActions while the button is loaded, so UpdatePassActions can refresh
        /// it, and drops it on Unloaded. update also runs at once and on every Loaded, so the state
        /// is right before the first load event. A Loaded after disposal runs update without
        /// registering it.
        /// </summary>
        private void TrackPassAction(Button button, Action update)
        {
            button.Loaded += delegate { if (!disposed) passActions.Add(update); update(); };
            button.Unloaded += delegate { passActions.Remove(update); };
            update();
        }
        /// <summary>
        /// Runs after every command finishes. Order history is enabled only when nothing is pending
        /// or checking and recent orders exist. The voucher handler is re-run with null arguments
        /// so its dependent state is re-evaluated.
        /// </summary>
        private void UpdatePassActions()
        {
            if (orderHistory != null) orderHistory.IsEnabled = !pending && !checkingOrders && RecentOrders().Any();
            // The list is copied first because an update can change the visual tree, and the
            // resulting Loaded or Unloaded events edit passActions.
            foreach (var update in passActions.ToArray()) update();
            if (voucherInput != null) StoreVoucherChanged(null, null);
            UpdateRetailQuery();
        }

        /// <summary>
        /// A reward counts when its pass is free (rmbPrice 0) or purchased, and the reward is
        /// claimable, not yet claimed, and at or below the pass level. Example: a purchased pass at
        /// level 5 with an unclaimed claimable level-5 reward gives true; if that reward were level
        /// 6, it would not count.
        /// </summary>
        private bool HasClaimableRewards()
        {
            return CommerceData.Rows(passData, "passes").OfType<IDictionary<string, object>>().Any(pass => (CommerceData.Number(pass, "rmbPrice") == 0 || CommerceData.Flag(pass, "purchased")) && CommerceData.Rows(pass, "rewards").OfType<IDictionary<string, object>>().Any(reward =>
                CommerceData.Flag(reward, "claimable") && !CommerceData.Flag(reward, "claimed") && CommerceData.Number(pass, "level") >= CommerceData.Number(reward, "level")));
        }

        public NativeCommerceSurface(FixedLobbySession session, Action close) : this(session, close, null, null) { }

        internal NativeCommerceSurface(FixedLobbySession session, Action close, Func<Func<Task<LauncherSteamAccount>>, CancellationToken, NativeCommerceClient> clientFactory) : this(session, close, clientFactory, null) { }

        /// <summary>
        /// Main constructor: builds both clients, looks up the shared books and assembles the
        /// layout and timers.
        /// </summary>
        internal NativeCommerceSurface(FixedLobbySession session, Action close, Func<Func<Task<LauncherSteamAccount>>, CancellationToken, NativeCommerceClient> clientFactory, string journalPath)
        {
            // A journal path is accepted only together with a client factory, and only when it is
            // rooted and resolves under the temp directory; anything else throws
            // ArgumentException. The separator is appended so that a sibling folder whose name
            // merely starts with the temp folder's name does not match.
            if (journalPath != null && (clientFactory == null || !Path.IsPathRooted(journalPath) || !Path.GetFullPath(journalPath).StartsWith(Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Expected an isolated temporary commerce journal");
            couponJournalPath = journalPath;
            this.session = session;
            // The linked source lets this surface cancel its own requests without cancelling the
            // whole session.
            lifetime = CancellationTokenSource.CreateLinkedTokenSource(new[] { session.Cancellation });
            client = clientFactory == null
                ? new NativeCommerceClient(session.ReadCommerceIdentityAsync, lifetime.Token)
                : clientFactory(session.ReadCommerceIdentityAsync, lifetime.Token);
            // Pass orders use a second client tied directly to the session token, so cancelling
            // the lifetime token does not stop order tracking.
            passOrderClient = clientFactory == null
                ? new NativeCommerceClient(session.ReadCommerceIdentityAsync, session.Cancellation)
                : clientFactory(session.ReadCommerceIdentityAsync, session.Cancellation);
            // The order books and receipts are looked up by session and created on first use, so
            // each surface built for the same session gets the same books.
            passOrderBook = passOrderBooks.GetValue(session, delegate { return new PassOrderBook(); });
            receipts = receiptBooks.GetValue(session, delegate { return new ReceiptBook(); });
            passRevision = receipts.PassRevision;
            retailOrders = retailOrderBooks.GetValue(session, delegate { return new RetailOrderBook(); });
            Background = ElectronDesktopTheme.Ground;
            ModernControls.ConfigureText(this);
            ModernControls.InstallScrollStyles(Resources);
            // The dialog host is added after root, so it draws on top of the page.
            commerceScene.Children.Add(root);
            commerceScene.Children.Add(dialog);
            Content = commerceScene;
            InitializeReceipts();

            var header = new DockPanel { MinHeight = 56 };
            // The back button allows busy mode, so it still works during order checks. It leaves
            // the pass view before handing control to close.
            backToWorkspace = Action("返回大厅", delegate { LeavePassView(); close(); return Task.FromResult(false); }, false, true);
            DockPanel.SetDock(backToWorkspace, Dock.Left);
            header.Children.Add(backToWorkspace);
            var refresh = Action("刷新", delegate { return Load(tab); });
            DockPanel.SetDock(refresh, Dock.Right);
            header.Children.Add(refresh);
            orderHistory = Action("订单记录", ShowOrderHistory);
            orderHistory.Tag = "order-history";
            DockPanel.SetDock(orderHistory, Dock.Right);
            header.Children.Add(orderHistory);
            // This order defines the navigation indexes that SelectNavigation and ClosePassOverlay
            // rely on.
            foreach (var item in new KeyValuePair<string,string>[] { new KeyValuePair<string,string>("shop", "贝币"), new KeyValuePair<string,string>("member", "会员"), new KeyValuePair<string,string>("pass", "战令") })
            {
                // Each delegate captures its own copy of the tab id.
                string id = item.Key;
                navigation.Children.Add(Action(item.Value, delegate { return Open(id); }));
            }
            header.Children.Add(navigation);
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            DockPanel.SetDock(accountBar, Dock.Top);
            root.Children.Add(accountBar);
            status.Margin = new Thickness(0, 12, 0, 0);
            status.MaxHeight = 64;
            DockPanel.SetDock(status, Dock.Bottom);
            root.Children.Add(status);
            // The body is added last so it takes the space left over by the docked parts.
            root.Children.Add(body);
            // The penalty and membership clocks are one-shot: each stops on its first tick and
            // acts only if the surface is still visible on its tab.
            penaltyClock.Tick += async delegate { penaltyClock.Stop(); if (!disposed && IsVisible && tab == "shop") await Load("shop"); };
            membershipClock.Tick += delegate { membershipClock.Stop(); if (!disposed && IsVisible && tab == "member") DrawStorefront(); };
            // The pass clock keeps running and runs PassTick on every tick while the pass tab is
            // visible.
            passClock.Tick += delegate { if (!disposed && IsVisible && tab == "pass") RunPassTick(); };
            // Showing the surface on the pass tab marks pass data stale, so the first tick reloads
            // it. Hiding the surface stops the pass clock and storefront timers and leaves the
            // pass view.
            IsVisibleChanged += delegate { if (!disposed && IsVisible && tab == "pass") { passFresh = false; refreshOnVisible = true; passClock.Start(); } else { passClock.Stop(); if (!disposed && !IsVisible) { StopStorefront(); LeavePassView(); } else if (!disposed && IsVisible) StartStorefrontClock(); } };
            PreviewKeyDown += delegate(object sender, KeyEventArgs e)
            {
                // When a receipt dismiss handler exists, it alone handles Escape; otherwise the
                // payment, overlay and payment clock are closed.
                if (e.Key == Key.Escape && dialog.Visibility == Visibility.Visible) { e.Handled = true; if (passReceiptDismiss != null) passReceiptDismiss(); else { ClosePassPayment(); ClosePassOverlay(); StopPaymentClock(); } }
            };
        }

        /// <summary>
        /// The surface is shown even while a command is pending, but no load starts in that case.
        /// </summary>
        public Task Open(string target)
        {
            if (disposed) return Task.FromResult(false);
            Visibility = Visibility.Visible;
            return pending ? Task.FromResult(false) : Load(target);
        }

        private static TextBlock Text(string value, double size)
        {
            // The line height is at least 22, otherwise size plus 8. Example: size 12 gives 22,
            // size 18 gives 26.
            return new TextBlock { Text = value, FontFamily = FmRoomStyle.BodyFont, FontSize = size, Foreground = ElectronDesktopTheme.Ink, TextWrapping = TextWrapping.Wrap, LineHeight = Math.Max(22, size + 8), Margin = new Thickness(0, 4, 0, 4) };
        }

        /// <summary>
        /// Builds a button whose click runs execute through Op. Styles are
        /// fetched once and cached.
        /// </summary>
        private Button Action(string text, Func<Task> execute, bool primary = false, bool allowBusy = false)
        {
            primaryActionStyle = primaryActionStyle ?? ElectronDesktopTheme.Style("DialogPrimaryButton");
            ordinaryActionStyle = ordinaryActionStyle ?? ElectronDesktopTheme.Style("DialogButton");
            var button = new Button { Content = L.T(text), Style = primary ? primaryActionStyle : ordinaryActionStyle, FontFamily = FmRoomStyle.BodyFont, MinHeight = 40, Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 0) };
            // Op skips the click while a command runs (unless allowBusy) and reports its failure in
            // the status line; the command itself sets and clears pending.
            button.Click += new Op { Self = this, Execute = execute, AllowBusy = allowBusy }.Run;
            return button;
        }

        /// <summary>
        /// PassPurchaseReady is checked both when the button state is refreshed and again at click
        /// time, so a click that arrives after readiness changed does nothing.
        /// </summary>
        private Button PassAction(string text, Func<Task> execute, bool primary = false)
        {
            var button = Action(text, delegate { return PassPurchaseReady() ? execute() : Task.FromResult(false); }, primary);
            TrackPassAction(button, delegate { button.IsEnabled = PassPurchaseReady(); });
            return button;
        }

        private void DrawFirstGift(Panel parent)
        {
            DrawStoreFirstGift(parent);
        }



        private void DrawAccount()
        {
            DrawStoreAccount();
        }

        /// <summary>
        /// Maps each index to its tab id. Every button keeps a 2-pixel bottom border, transparent
        /// when unselected, so selecting a tab does not shift the layout.
        /// </summary>
        private void SelectNavigation()
        {
            for (var index = 0; index < navigation.Children.Count; index++)
            {
                var button = (Button)navigation.Children[index];
                var selected = new[] { "shop", "member", "pass" }[index] == tab;
                button.Style = ElectronDesktopTheme.Style("Button");
                button.Foreground = selected ? ElectronDesktopTheme.Gold : ElectronDesktopTheme.Muted;
                button.BorderBrush = selected ? ElectronDesktopTheme.Gold : Brushes.Transparent;
                button.BorderThickness = new Thickness(0, 0, 0, 2);
            }
        }

        private void Draw()
        {
            SelectNavigation();
            if (tab == "pass") DrawPass(); else DrawStorefront();
        }

        /// <summary>
        /// Turns the two exact br forms into newlines, then strips all other tags. Example:
        /// "a&lt;br/&gt;&lt;b&gt;b&lt;/b&gt;" becomes "a", a newline, then "b". A "&lt;br /&gt;"
        /// with a space is stripped without a newline.
        /// </summary>
        private static string Plain(string value)
        {
            return Regex.Replace((value ?? "").Replace("<br>", "\n").Replace("<br/>", "\n"), "<[^>]*>", "");
        }

        /// <summary>
        /// Closes any payment and editor first. A null Tag marks the host as an ordinary dialog
        /// rather than a pass editor. The close button hides the host directly instead of calling
        /// ClosePassOverlay.
        /// </summary>
        private void ShowDialog(string title, UIElement content, Func<Task> confirm = null, string confirmText = "确认", bool closeOnConfirm = true, Func<bool> valid = null)
        {
            StopPaymentClock();
            ClosePassPayment();
            ClosePassEditor();
            dialog.Tag = null;
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var close = Action("关闭", delegate { ClosePassPayment(); StopPaymentClock(); dialog.Visibility = Visibility.Collapsed; return Task.FromResult(false); });
            actions.Children.Add(close);
            if (confirm != null)
            {
                var accept = Action(confirmText, async delegate
                {
                    // The confirm task starts before the host hides. On the pass tab the dialog
                    // stays open, so the confirm flow decides when to close it.
                    var task = confirm();
                    if (closeOnConfirm && tab != "pass") dialog.Visibility = Visibility.Collapsed;
                    await task;
                }, true);
                // For text input, valid is evaluated once here and again on every text change.
                accept.IsEnabled = valid == null || valid();
                actions.Children.Add(accept);
                var box = content as TextBox;
                if (box != null)
                {
                    box.Style = ElectronDesktopTheme.Style("DialogInput");
                    box.TextChanged += delegate { accept.IsEnabled = valid == null || valid(); };
                    box.KeyDown += delegate(object sender, KeyEventArgs e)
                    {
                        // Enter runs confirm through Op like the button, but without hiding the
                        // dialog.
                        if (e.Key == Key.Enter && accept.IsEnabled) { e.Handled = true; new Op { Self = this, Execute = confirm }.Run(sender, e); }
                    };
                }
            }
            var overlay = DesktopOverlay.Dialog(title, content, actions, 560);
            overlay.Margin = new Thickness(24);
            DesktopOverlay.Fit(overlay, dialog, 24);
            dialog.Child = overlay;
            dialog.Visibility = Visibility.Visible;
            // Focus goes to the input box when there is one, otherwise to the close button.
            FocusCommerce(content is TextBox ? content : close);
        }

        /// <summary>
        /// A Border is passed through with a margin. Anything else is wrapped in a centred scroll
        /// viewer whose width is capped at the content's explicit width or 680, and whose height is
        /// capped at the surface height. Example: content 800 wide on a 600-wide surface gives a
        /// 600-wide viewer.
        /// </summary>
        private static FrameworkElement CommerceDialogViewport(FrameworkElement content)
        {
            var border = content as Border;
            if (border != null)
            {
                border.Margin = new Thickness(24);
                return border;
            }
            var desired = double.IsNaN(content.Width) ? 680.0 : content.Width;
            // The fixed width is cleared so the viewer, not the content, controls the width.
            content.Width = double.NaN;
            var reader = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            var surface = new Grid { Margin = new Thickness(24), ClipToBounds = true };
            reader.HorizontalAlignment = HorizontalAlignment.Center;
            reader.VerticalAlignment = VerticalAlignment.Center;
            surface.Children.Add(reader);
            surface.SizeChanged += delegate { reader.Width = Math.Min(desired, surface.ActualWidth); reader.MaxHeight = surface.ActualHeight; };
            return surface;
        }

        /// <summary>
        /// Records the editor kind, season and focused element, which UpdatePassDialog and
        /// ClosePassOverlay use later. Tab key movement cycles inside the editor.
        /// </summary>
        private void ShowPassEditor(string kind, FrameworkElement content)
        {
            StopPaymentClock();
            ClosePassPayment();
            ClosePassEditor();
            dialog.Tag = kind;
            passDialogSeason = season;
            passDialogFocus = Keyboard.FocusedElement;
            KeyboardNavigation.SetTabNavigation(content, KeyboardNavigationMode.Cycle);
            var border = content as Border;
            if (border != null) DesktopOverlay.Fit(border, dialog, 24);
            dialog.Child = CommerceDialogViewport(content);
            dialog.Visibility = Visibility.Visible;
        }

        private IDictionary<string, object> PassById(string id)
        {
            // Returns the first pass whose id matches, or null.
            return CommerceData.Rows(passData, "passes").OfType<IDictionary<string, object>>().FirstOrDefault(pass => CommerceData.Text(pass, "id") == id);
        }

        /// <summary>
        /// Levels are accepted only from 1 to 20, otherwise 0, and the price must not be negative.
        /// Example: 5 levels at 300 returns true; 25 levels returns false with levels set to 0.
        /// </summary>
        private static bool LevelQuote(IDictionary<string, object> pass, out int levels, out decimal price)
        {
            var quote = CommerceData.Object(pass, "levelPurchase");
            var value = OrderCents(quote, "levels");
            price = OrderCents(quote, "priceCents");
            levels = value > 0 && value <= 20 ? (int) value : 0;
            return levels > 0 && price >= 0;
        }
    }
}

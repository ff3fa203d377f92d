/*
 * Drives an in-game store surface with a header (back, refresh, order history and three tab
 * buttons), an account bar, a status line and a body that is redrawn for the current tab. Every
 * tab switch goes through Load, which reuses a load already running for the same tab and season.
 * Otherwise LoadCore fetches account, catalog, gift, privilege, membership or pass data through
 * the client. After each await it checks that season, tab and boundary key are unchanged before it
 * stores anything and redraws. Action wraps every button in one shared pending flag, so only one
 * command runs at a time. One dialog host is reused for confirmations, pass editors and receipts,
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
        /// Estimates server time as local UTC minus passServerOffset, which is recorded at the last
        /// pass load. Example: if the server is 30 s behind, day is local now minus 30 s, and at
        /// 23:59:00 server time nextDay is the next UTC midnight, so dayRemaining is 60 s. Negative
        /// spans are clamped to zero.
        /// </summary>
        private async Task PassTick()
        {
            var day = DateTime.UtcNow - passServerOffset;
            var nextDay = new DateTime(day.Year, day.Month, day.Day, 0, 0, 0, DateTimeKind.Utc).AddDays(1);
            var endsAt = CommerceData.Date(passData, "endsAt");
            var dayRemaining = nextDay - day;
            var seasonRemaining = endsAt - day;
            if (dayRemaining < TimeSpan.Zero) dayRemaining = TimeSpan.Zero;
            if (seasonRemaining < TimeSpan.Zero) seasonRemaining = TimeSpan.Zero;
            // The season countdown appears only while at least one whole day remains. Under a day,
            // the label shows the end time formatted by PassTime.
            if (!disposed && tab == "pass") Label("pass-clock", "系统时钟 " + PassTime(ServerDate()) + "\n日任务 " + StoreCountdown(dayRemaining.TotalSeconds) + " · 每日06:00刷新    战令 " + (seasonRemaining.Days > 0 ? CommerceData.Text(passData, "label") + " " + StoreCountdown(Math.Floor(seasonRemaining.TotalSeconds)) : PassTime(endsAt) + "结算"));
            // No network work starts while a command or order check runs, so a tick cannot race a
            // purchase. Stale pass data, or a day that differs from PassDay, triggers a full
            // reload; otherwise open orders are polled, but not while a dialog is visible.
            if (!disposed && tab == "pass" && !pending && !checkingOrders)
            {
                if (!passFresh || CommerceData.Text(passData, "day") != PassDay()) await session.Await(Load("pass"));
                else if (dialog.Visibility != Visibility.Visible) CheckPassOrders();
            }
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
            penaltyClock.Tick += async delegate { penaltyClock.Stop(); if (!disposed && IsVisible && tab == "shop") await session.Await(Load("shop")); };
            membershipClock.Tick += delegate { membershipClock.Stop(); if (!disposed && IsVisible && tab == "member") DrawStorefront(); };
            // The pass clock keeps running and runs PassTick on every tick while the pass tab is
            // visible.
            passClock.Tick += async delegate { if (!disposed && IsVisible && tab == "pass") await session.Await(PassTick()); };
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
        /// Builds a button whose click runs execute under the shared pending flag. Styles are
        /// fetched once and cached.
        /// </summary>
        private Button Action(string text, Func<Task> execute, bool primary = false, bool allowBusy = false)
        {
            primaryActionStyle = primaryActionStyle ?? ElectronDesktopTheme.Style("DialogPrimaryButton");
            ordinaryActionStyle = ordinaryActionStyle ?? ElectronDesktopTheme.Style("DialogButton");
            var button = new Button { Content = L.T(text), Style = primary ? primaryActionStyle : ordinaryActionStyle, FontFamily = FmRoomStyle.BodyFont, MinHeight = 40, Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 0) };
            button.Click += async delegate
            {
                // A click is ignored while another command runs, during an order check unless
                // allowBusy is set, after disposal, or while hidden.
                if (pending || (checkingOrders && !allowBusy) || disposed || !IsVisible) return;
                pending = true;
                try
                {
                    await session.Await(execute());
                }
                catch (OperationCanceledException) { }
                catch (ObjectDisposedException) { }
                finally
                {
                    // Only a live, visible surface clears pending and refreshes the tracked pass
                    // buttons.
                    if (!disposed && IsVisible) { pending = false; UpdatePassActions(); }
                }
            };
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
        /// <summary>
        /// If a load for the same tab and season is still running, callers share its task;
        /// otherwise the season is recorded and a new LoadCore starts.
        /// </summary>
        private Task<bool> Load(string target)
        {
            if (disposed) return Task.FromResult(false);
            if (loading && tab == target && loadSeason == season && loadTask != null) return loadTask;
            loadSeason = season;
            return loadTask = LoadCore(target);
        }

        /// <summary>
        /// Sets tab first so concurrent checks see the new target. After every await, a guard
        /// compares the captured season, tab and boundary key, and returns false if any changed,
        /// leaving the newer load to draw.
        /// </summary>
        private async Task<bool> LoadCore(string target)
        {
            loading = true;
            tab = target;
            try
            {
                var currentSeason = season;
                var boundary = StoreBoundaryKey(target);
                var boundaryChanged = boundary != boundaryKey;
                // Cancels outstanding client requests before this load issues its own.
                client.Cancel();
                status.Text = L.Loading();
                // Account data is fetched again only when the boundary changed, nothing is cached,
                // there are no rows, or the last attempt left an error.
                if (target == "shop" && (boundaryChanged || storeAccountData == null || !StoreAccountRows(storeAccountData).Any() || storeAccountError.Length > 0)) storeAccountData = await session.Await(client.GetStoreAccount(StoreBoundaryKey("shop")));
                if (currentSeason != season || tab != target || StoreBoundaryKey(target) != boundary) return false;
                IDictionary<string, object> purchaseData = null;
                IDictionary<string, object> privilegeData = null;
                IDictionary<string, object> firstGiftData = null;
                Store store = null;
                // The counter is bumped so that ApplyFirstGift calls from older loads discard
                // their results.
                var giftRequest = ++firstGiftRequest;
                if (target == "shop")
                {
                    purchaseData = await session.Await(client.GetPurchasedAddresses(StoreBoundaryKey("shop")));
                    DrawAccount();
                    if (currentSeason != season || tab != target || StoreBoundaryKey(target) != boundary) return false;
                    storeCatalogError = "";
                    storeCatalog = StoreCatalog.Build(storeMenu, storeAccountData, purchaseData);
                    if (storeCatalog.UsedLegacyMenu) storeAccountError = "";
                    var first = session.Validate(await session.Await(ReadFirstGift()));
                    await session.Await(ApplyFirstGift(Task.FromResult(first), giftRequest));
                    if (currentSeason != season || tab != target || StoreBoundaryKey(target) != boundary) { client.Cancel(); return false; }
                    firstGiftData = firstGift;
                    // The store menu is fetched here only when there is no gift, the gift is not
                    // marked unavailable and the menu is still empty.
                    if (firstGiftData == null && !storeAccount.NewPlayerGiftUnavailable && !storeMenu.Any()) { storeMenu = session.Validate(await session.Await(client.GetStoreMenu(StoreBoundaryKey("shop")))); ApplyNewPlayerGiftAvailability(); }
                    if (currentSeason != season || tab != target || StoreBoundaryKey(target) != boundary) return false;
                    UpdateNewPlayerGiftVisibility();
                    privilegeData = await session.Await(client.GetPurchasedPrivileges(StoreBoundaryKey("shop")));
                    if (currentSeason != season || tab != target || StoreBoundaryKey(target) != boundary) return false;
                    store = Store.Build(storeMenu, storeAccountData, purchaseData, firstGiftData, privilegeData, ServerDate());
                    Commands = store.Commands;
                    Memberships = store.Memberships;
                    voucherInput = null;
                    checkoutPayment = null;
                    CancelCheckout();
                    if (currentSeason != season || StoreBoundaryKey(target) != boundary) return false;
                    tab = target;
                    // The shop season comes from the built store's boundary key.
                    season = store.Boundary.Key;
                }
                else if (target == "member")
                {
                    // Clears catalog, loading and checkout state before fetching member data, so
                    // nothing from the shop shows meanwhile.
                    storeCatalog = StoreCatalogData.Empty;
                    storeCatalogError = "";
                    membershipLoading = false;
                    genericLoading = false;
                    checkoutPayment = null;
                    wechatLoginActive = false;
                    CancelCheckout();
                    var accounted = await session.Await(client.GetStoreAccount(StoreBoundaryKey("member")));
                    var memberAccount = StoreAccount.Build(accounted);
                    if (currentSeason != season || tab != target || StoreBoundaryKey(target) != boundary) { client.Cancel(); return false; }
                    storeAccountData = accounted;
                    var owners = (await session.Await(client.GetMemberStatus(StoreBoundaryKey("member")))).RequireServer();
                    if (currentSeason != season || tab != target || StoreBoundaryKey(target) != boundary) { client.Cancel(); return false; }
                    members = ToMonthlyMembers(owners);
                    // Verified accounts get "first" with no members, "continue" when all are
                    // active, and "renew" otherwise. Unverified accounts get "blocked" when
                    // members exist and all are active, and "continue" otherwise. Example: a
                    // verified account with one active and one lapsed member gets "renew".
                    nextMembership = memberAccount.Authentication == "verified" ? members.Length > 0 ? members.All(item => item.MemberStatus == MonthlyMemberData.ActiveStatus) ? "continue" : "renew" : "first" : members.Length > 0 && members.All(item => item.MemberStatus == MonthlyMemberData.ActiveStatus) ? "blocked" : "continue";
                    accountBar.Children.Clear();
                    foreach (var item in Account.Build(storeAccountData).Notices) DrawAccountNotice(item);
                    Memberships = new Retail[0];
                    tab = target;
                    season = Account.Build(storeAccountData).Boundary.Key;
                }
                else{
                    // Yields so the caller resumes before the pass request is made.
                    await Task.Yield();
                    if (currentSeason != season || tab != target || StoreBoundaryKey(target) != boundary) return false;
                    var value = session.Validate(await session.Await(client.GetPass()));
                    if (currentSeason != season || tab != target || StoreBoundaryKey(target) != boundary) return false;
                    passData = value;
                    session.ValidatePassProgressOnMain(value, false);
                    // This offset is what PassTick subtracts to estimate server time.
                    passServerOffset = DateTime.UtcNow - session.ValidateServerDate(value);
                    passFresh = true;
                    // The payment counter is bumped, and the payment draft, checkout and pass
                    // dialogs are discarded, because they were built from the previous pass data.
                    paymentRequest++;
                    CleanupPaymentDraft();
                    checkoutPayment = null;
                    ClosePassPayment();
                    ClosePassOverlay();
                    // Collects the non-empty order ids in the fresh data, using ordinal
                    // comparison.
                    var latestIds = new HashSet<string>(PassOrders().Select(order => CommerceData.Text(order, "id")).Where(item => item.Length > 0), StringComparer.Ordinal);
                    if (HasCertificateWithoutReceipt(latestIds) != null) CertificateWithoutReceiptRequired();
                    foreach (var order in PassOrders())
                    {
                        var id = CommerceData.Text(order, "id");
                        // Only orders already tracked in passOrders are updated, with their id,
                        // status and certificate.
                        if (id.Length > 0 && passOrders.ContainsKey(id)) passOrders[id].UpdateFrom(new Dictionary<string, object> { { "id", id }, { "status", CommerceData.Text(order, "status") }, { "certificate", CommerceData.Text(order, "certificate") } });
                    }
                    receipts.PruneCertificates(latestIds);
                    retailOrders.PruneCertificates(latestIds);
                    tab = target;
                    // On the pass tab, the season key is the pass id.
                    season = session.GetImmutableField(passData, "passId").ToString();
                }

                if (target == "shop")
                {
                    var storeProducts = CommerceData.Rows(storeMenu, "products");
                    var monthlyMembers = storeProducts.OfType<IDictionary<string, object>>().Where(MonthlyMemberData.Has).ToArray();
                    bool renewable;
                    if (MonthlyMemberData.Has(storeMenu))
                    {
                        // "Separate" means exactly two complete monthly products, with the Both
                        // variant first and the Splatoon variant second; the order matters.
                        // "Combined" means one complete Both product.
                        var separate = monthlyMembers.Length == 2 && MonthlyMemberData.Complete(monthlyMembers[0]) && MonthlyMemberData.Complete(monthlyMembers[1]) && MonthlyMemberData.Variant(monthlyMembers[0]) == MonthlyMemberData.Both && MonthlyMemberData.Variant(monthlyMembers[1]) == MonthlyMemberData.Splatoon;
                        var combined = monthlyMembers.Length == 1 && MonthlyMemberData.Complete(monthlyMembers[0]) && MonthlyMemberData.Variant(monthlyMembers[0]) == MonthlyMemberData.Both;
                        var account = CommerceData.Object(storeAccountData, "account");
                        var membership = CommerceData.Object(account, "membership");
                        // Separate uses the first action kind derived from the owners. Combined
                        // gives "continue" when remaining or purchased days are above zero,
                        // otherwise "first". Anything else is "blocked".
                        nextMembership = separate ? MonthlyMemberData.Actions(CommerceData.Object(account, "owners"), CommerceData.Flag(membership, "currentActive") || CommerceData.Flag(membership, "currentPurchased")).First().Kind : combined ? CommerceData.Number(membership, "maxRemainingDays") > 0 || CommerceData.Number(membership, "maxPurchasedDays") > 0 ? "continue" : "first" : "blocked";
                        renewable = nextMembership == "renew";
                    }
                    else renewable = CommerceData.ProductRows(storeMenu).Any(product => CommerceData.Identifier(product) != "rmb_monthly_member" && CommerceData.Identifier(product) != "rmb_monthly_aether_member");
                    // The membership clock stops when no gift is ready, membership is not blocked
                    // and nothing is renewable.
                    if (!firstGiftReady && nextMembership != "blocked" && !renewable) membershipClock.Stop();
                }

                // The account error is shown only when this load still owns the tab and it is not
                // the member tab; otherwise the catalog error is shown.
                string error = tab == target && storeAccountError.Length > 0 && target != "member" ? storeAccountError : storeCatalogError;
                if (!firstGiftExpiresAt.HasValue) StopStorefrontGiftPolling();
                SelectNavigation();
                Draw();
                // A pending checkout message takes priority over any error.
                status.Text = tab == target && pendingCheckout != null ? "订单已存在，请继续完成支付" : error.Length > 0 ? error : "";
                if (tab == "pass" && pendingPassOrder != null && tab == target) FindPassOrder();
                // The result tells the caller whether this load still owns the tab. The finally
                // block clears loading even when a request throws.
                return tab == target;
            }
            finally
            {
                loading = false;
            }
        }

        private async Task<IDictionary<string, object>> ReadFirstGift()
        {
            // Only the call's side effect is used here; client.NewPlayerGift is read after it
            // completes.
            await client.ReadFreeRewardStatus(StoreBoundaryKey("shop"));
            return client.NewPlayerGift;
        }

        /// <summary>
        /// Applies a gift lookup only if it belongs to the latest request and the shop tab is still
        /// open.
        /// </summary>
        private async Task ApplyFirstGift(Task<IDictionary<string, object>> task, int request)
        {
            try
            {
                var value = await session.Await(task);
                if (request != firstGiftRequest || tab != "shop") return;
                firstGift = value;
                // The duration is 0 when there is no gift or it was already received, which keeps
                // firstGiftReady false.
                var duration = value == null || CommerceData.Flag(value, "received") ? 0 : CommerceData.NewPlayerGiftDurationSeconds(value);
                Capability.NewPlayerGift capability = default(Capability.NewPlayerGift);
                firstGiftReady = value != null && duration > 0 && firstGiftAction != null && Capability.Resolve(value, ServerDate(), out capability) == Capability.Status.Available;
                firstGiftExpiresAt = firstGiftReady && capability.ExpiresAt.HasValue ? capability.ExpiresAt : null;
                // Example: a duration of 600 s sets expiry ten minutes after the current server
                // time, and polling runs while an expiry is set.
                if (firstGiftReady) firstGiftExpiresAt = ServerDate().AddSeconds(duration);
                if (firstGiftExpiresAt.HasValue) StartStorefrontGiftPolling();
                else StopStorefrontGiftPolling();
                if (value != null && CommerceData.Flag(value, "received")) firstGiftAction = null;
            }
            catch (Exception error)
            {
                if (request != firstGiftRequest || tab != "shop") return;
                firstGift = null;
                firstGiftReady = false;
                StopStorefrontGiftPolling();
                status.Text = error.Message;
            }
        }

        private void DrawFirstGift(Panel parent)
        {
            DrawStoreFirstGift(parent);
        }

        private async Task BuyFirstGift(decimal expectedPrice)
        {
            status.Text = L.T("正在打开支付…");
            // Opens checkout for the current gift as a FirstGift retail item valued at the current
            // server date.
            await session.Await(OpenCheckout(new Retail(firstGift, RetailKind.FirstGift, ServerDate()), ""));
        }

        /// <summary>
        /// Claims are throttled by nextRewardClaimAt, and the nonce is cleared after a single call
        /// whatever the result. A missing freeReward means the gift is gone: state is cleared, the
        /// next claim is delayed by ClaimDelay, and a "none" receipt is shown. Otherwise the new
        /// gift is stored, the season is moved forward in the receipt book and a receipt is shown.
        /// The shop always reloads afterwards.
        /// </summary>
        private async Task ClaimFirstGift()
        {
            if (nextRewardClaimAt > DateTime.UtcNow) { status.Text = "请稍后再领取"; return; }
            var result = (await session.Await(client.ClaimFreeReward(firstGiftReceiptNonce, StoreBoundaryKey("shop")))).RequireServer();
            firstGiftReceiptNonce = "";
            if (CommerceData.Object(result, "freeReward") == null)
            {
                firstGift = null;
                firstGiftReady = false;
                firstGiftAction = null;
                status.Text = L.T("礼包已失效，请稍后再看");
                nextRewardClaimAt = DateTime.UtcNow + CommerceProtocol.ClaimDelay;
                PresentReceipt(ReceiptSource.User, "none", RetailKind.FirstGift, 1, "");
                ResetMonthlyPurchaseState();
                reloadFirstGiftAvailability = true;
            }
            else
            {
                firstGift = CommerceData.Object(result, "freeReward");
                season = Account.Build(storeAccountData).Boundary.Key;
                passRevision = receipts.BeginSeasonChange(season, passRevision);
                firstGiftReady = true;
                firstGiftAction = CommerceData.Object;
                PresentReceipt(result, RetailKind.FirstGift, 1);
            }
            await session.Await(Load("shop"));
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
                    await session.Await(task);
                }, true);
                // For text input, valid is evaluated once here and again on every text change.
                accept.IsEnabled = valid == null || valid();
                actions.Children.Add(accept);
                var box = content as TextBox;
                if (box != null)
                {
                    box.Style = ElectronDesktopTheme.Style("DialogInput");
                    box.TextChanged += delegate { accept.IsEnabled = valid == null || valid(); };
                    box.KeyDown += async delegate(object sender, KeyEventArgs e)
                    {
                        // Enter calls confirm directly, without Action's pending guard and without
                        // hiding the dialog.
                        if (e.Key == Key.Enter && accept.IsEnabled) { e.Handled = true; await session.Await(confirm()); }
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

/*
 * The store surface's wire readers for
 * catalog and account rows, the order list, the receipt hookup, focus, and the three page bodies
 * (storefront, first-purchase gift, season pass with its daily tasks) built from the surface's own
 * builders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SelreRa
{
    internal sealed partial class NativeCommerceSurface : UserControl, IDisposable
    {
        /// <summary>
        /// DrawPass queues LoadPassTasks here when it shows the tasks section. Each entry is a
        /// factory, so enqueuing starts nothing; the tasks are read only when the queue is run.
        /// </summary>
        readonly ConcurrentQueue<Func<Task>> passTasks = new ConcurrentQueue<Func<Task>>();
        int passTaskRunning;

        /// <summary>The value under key as the server sent it, or null.</summary>
        static object Raw(IDictionary<string, object> data, string key)
        {
            object value;
            // Null comes back alike for a null dictionary, a missing key and a key the server sent
            // as null, so callers cannot tell these apart.
            return data != null && data.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>The first of the keys that holds a value.</summary>
        static object Alias(IDictionary<string, object> data, params string[] keys)
        {
            // Select is lazy, so keys after the first hit are never looked up, and a key present
            // with a null value is passed over. Example: {"type": null, "productType": "X"} gives
            // "X"; no keys or no hit gives null.
            return keys.Select(key => Raw(data, key)).FirstOrDefault(value => value != null);
        }

        static string WireText(object value)
        {
            // Null becomes "", so callers can test Length instead of null. The invariant culture
            // keeps numbers such as 1.5 written with a dot whatever the UI culture is.
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        static bool WireFlag(object value)
        {
            // Only a boxed bool true counts; the text "true" or the number 1 reads as false.
            return value is bool && (bool)value;
        }

        /// <summary>A non-negative JSON number; -1 for anything else (missing, text, flags).</summary>
        static decimal RetailCents(object value)
        {
            // Text and flags are turned away before the conversion because Convert.ToDecimal would
            // otherwise parse "12" or turn true into 1.
            if (value == null || value is string || value is bool) return -1;
            try
            {
                decimal cents = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                // Example: 1999 stays 1999, while -5 and 2000000000000 both give -1, which the
                // storefront shows as "—".
                return cents >= 0 && cents <= 1000000000000m ? cents : -1;
            }
            catch (Exception error) when (error is FormatException || error is InvalidCastException || error is OverflowException) { return -1; }
        }

        static DateTime? MemberUntil(string text)
        {
            DateTime until;
            // AssumeUniversal reads a time with no offset as UTC, and AdjustToUniversal converts
            // one with an offset to UTC. The result therefore compares directly with
            // DateTime.UtcNow. Text that does not parse gives null.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out until) ? until : (DateTime?)null;
        }

        static string ProductType(IDictionary<string, object> item)
        {
            // The three spellings are tried in order; "" when none of them holds a value.
            return WireText(Alias(item, "type", "productType", "product_type"));
        }

        static IEnumerable<IDictionary<string, object>> StoreItems(IDictionary<string, object> catalog)
        {
            // Rows that are not dictionaries are dropped without error, unlike ValidateTasks,
            // which rejects the whole list.
            return CommerceData.Rows(catalog, "items").OfType<IDictionary<string, object>>();
        }

        static decimal MemberPrice(IDictionary<string, object> item)
        {
            // Member prices follow the same rule as retail ones, so an invalid price is -1.
            return RetailCents(Raw(item, "price"));
        }

        static string RechargeTitle(IDictionary<string, object> item)
        {
            decimal coins = CommerceData.Number(item, "shellCoinNumber");
            // Example: shellCoinNumber 60 gives "60" plus the coin word. Zero or a missing number
            // gives "", which DrawStorefront leaves out of the card title.
            return coins > 0 ? coins.ToString(CultureInfo.InvariantCulture) + " " + L.T("贝币") : "";
        }

        static string OrderStateLabel(SessionOrder order)
        {
            // SUCCESS and CLOSED win whatever the expiry. Any other state is pending before
            // Expires and expired after it, judged in UTC.
            return L.T(order.State == "SUCCESS" ? "已完成" : order.State == "CLOSED" ? "已关闭" : DateTime.UtcNow < order.Expires ? "待支付" : "已过期");
        }

        /// <summary>Pass and retail orders of the signed-in owner, newest first.</summary>
        IEnumerable<SessionOrder> RecentOrders()
        {
            string owner = session.Account.SessionKey;
            // Both books are filtered by the same session key. Cast lets pass orders join the
            // retail sequence. OrderByDescending is stable, so on equal Created times pass orders
            // stay ahead.
            return passOrderBook.Recent(owner).Cast<SessionOrder>().Concat(retailOrders.Recent(owner)).OrderByDescending(order => order.Created);
        }

        /// <summary>Maps every pending pass order id to its selection, so CheckOrders knows a pass order.</summary>
        void RestorePassOrders()
        {
            // One pass order can carry several ids, and all of them map to its selection. The
            // indexer overwrites an id seen twice rather than throwing.
            foreach (OwnedPassOrder order in passOrderBook.Read(session.Account.SessionKey))
                foreach (string id in order.Ids) passOrders[id] = order.Selection;
        }

        async Task<IDictionary<string, object>> CreateRetailOrder(string field, object id)
        {
            // The flag is set before the post and cleared in finally, so HasCommerceWork reports
            // the creation even while Post is still running or after it throws.
            retailOrders.Creating = true;
            try
            {
                IDictionary<string, object> response = await passOrderClient.Post("/orders", new Dictionary<string, object> { { field, id } });
                // The last argument is true only for recharge orders, those posted with
                // rechargeId.
                RetailOrder order = retailOrders.Record(session.Account.SessionKey, response, retailOrders.LastBalance, field == "rechargeId");
                order.Title = retailSelection == null ? null : retailSelection.Name;
                // Offer pairs the current tab with the id, for example "shop:7".
                order.Offer = tab + ":" + id;
                return response;
            }
            finally { retailOrders.Creating = false; }
        }

        async Task ObserveStoreAccount(Task<IDictionary<string, object>> read, int request)
        {
            try
            {
                IDictionary<string, object> loaded = await read;
                // A read started under an older generation is dropped, so a slow answer cannot
                // overwrite a newer load.
                if (disposed || request != generation) return;
                account = loaded;
                storeAccountReady = true;
                storeAccountError = "";
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error)
            {
                if (disposed || request != generation) return;
                storeAccountReady = false;
                // On failure the previous account data stays, but storeAccountReady turns false
                // and the message is kept for display.
                storeAccountError = error.Message;
            }
        }

        bool DailyPenalized()
        {
            DateTime? until = DailyPenaltyUntil();
            // No penalty time, or one already past, means the daily reward is not blocked.
            return until.HasValue && until.Value > DateTime.UtcNow;
        }

        /// <summary>The membership clock fires once when the soonest card runs out.</summary>
        void ScheduleMembership()
        {
            // Stopping first makes each call replace the earlier deadline; with no future end the
            // clock stays stopped.
            membershipClock.Stop();
            DateTime[] ends = MonthlyMembers().Where(row => row.Until.HasValue && row.Until.Value > DateTime.UtcNow).Select(row => row.Until.Value).ToArray();
            if (ends.Length == 0) return;
            // Example: a card ending in 10 s gives 11 s, one second past the end. The value is
            // capped at int.MaxValue milliseconds, about 24.8 days.
            membershipClock.Interval = TimeSpan.FromMilliseconds(Math.Min(int.MaxValue, (ends.Min() - DateTime.UtcNow).TotalMilliseconds + 1000));
            membershipClock.Start();
        }

        /// <summary>Raised when the store's dialog or its receipt shows or hides.</summary>
        internal event EventHandler DialogVisibilityChanged;

        /// <summary>
        /// Counts the receipt even when it is hosted on the external layer.
        /// </summary>
        internal bool DialogVisible { get { return dialog.IsVisible || receiptDialog.IsVisible; } }

        internal bool IsDisposed { get { return disposed; } }

        /// <summary>An order, an order check or a command is still running.</summary>
        internal bool HasCommerceWork { get { return !disposed && (pending || checkingOrders || passOrderBook.Creating || passOrderBook.Checking || retailOrders.Creating || retailOrders.Checking); } }

        /// <summary>Receipts then show on the host's layer, also while the store itself is hidden.</summary>
        internal void AttachReceiptLayer(Panel layer)
        {
            // The receipt is collapsed before it joins the host's layer so it does not appear at
            // once. Panel.Children.Add needs it to have no other parent.
            receiptDialog.Visibility = Visibility.Collapsed;
            layer.Children.Add(receiptDialog);
            // From here on ShowGrantEditor and CloseGrantEditor use the layer path instead of the
            // store's own dialog.
            receiptExternal = true;
        }

        void InitializeReceipts()
        {
            grantQueue = receipts.Queue;
            // Changed may fire off the UI thread, so the work is posted to the dispatcher. The
            // delegate is kept in a field so ReleaseReceipts can remove the same instance.
            receiptListener = delegate { if (!disposed) Dispatcher.BeginInvoke(new Action(ReceiptChanged)); };
            receipts.Changed += receiptListener;
            // Both dialogs raise the one event, so a host learns of either change in
            // DialogVisible.
            dialog.IsVisibleChanged += delegate { if (DialogVisibilityChanged != null) DialogVisibilityChanged(this, EventArgs.Empty); };
            receiptDialog.IsVisibleChanged += delegate { if (DialogVisibilityChanged != null) DialogVisibilityChanged(this, EventArgs.Empty); };
        }

        void ReleaseReceipts()
        {
            // Only the stored delegate can be removed; a newly written anonymous one would not
            // match.
            receipts.Changed -= receiptListener;
        }

        void ReceiptChanged()
        {
            // Nothing opens while passReceiptDismiss is set; otherwise the grant page shows when a
            // receipt is active or grants are queued.
            if (!disposed && passReceiptDismiss == null && (receipts.Active != null || grantQueue.Count > 0)) ShowGrantPage();
        }

        void ShowGrantEditor(FrameworkElement content, Button confirm)
        {
            receiptConfirm = confirm;
            // Inside the store the receipt reuses the pass editor under the tag "pass-receipt",
            // which CloseGrantEditor checks before closing.
            if (!receiptExternal) ShowPassEditor("pass-receipt", content);
            else
            {
                // The host's layer takes clicks only while a receipt shows on it.
                receiptDialog.Child = CommerceDialogViewport(content);
                receiptDialog.Visibility = Visibility.Visible;
                ((UIElement)receiptDialog.Parent).IsHitTestVisible = true;
            }
            // Focus goes to the confirm button once the receipt is up.
            FocusCommerce(confirm);
        }

        void CloseGrantEditor()
        {
            receiptConfirm = null;
            // The overlay is closed only if it still shows the receipt, so an editor opened since
            // then stays open.
            if (!receiptExternal) { if ((string)dialog.Tag == "pass-receipt") ClosePassOverlay(); return; }
            receiptDialog.Visibility = Visibility.Collapsed;
            // Clearing Child lets the content go; the layer then stops taking clicks again.
            receiptDialog.Child = null;
            ((UIElement)receiptDialog.Parent).IsHitTestVisible = false;
        }

        void IdlePassTasks()
        {
            if (!disposed) UpdatePassActions();
        }

        void LeavePassView()
        {
            // passViewEpoch is bumped and the pass clock stopped each time the pass view is left.
            passViewEpoch++;
            passClock.Stop();
            // An open dialog is closed unless a receipt is being dismissed: first the payment,
            // then its clock, then the overlay.
            if (dialog.Visibility == Visibility.Visible && passReceiptDismiss == null) { ClosePassPayment(); StopPaymentClock(); ClosePassOverlay(); }
        }

        void FocusCommerce(UIElement element)
        {
            // Input priority defers the focus until queued layout has run. The element is skipped
            // if the surface was disposed or the element became hidden meanwhile.
            if (element != null) Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate { if (!disposed && element.IsVisible) Keyboard.Focus(element); }));
        }

        static double PassTrackRowHeight()
        {
            // Every level tile in DrawPass uses this one row height.
            return 132;
        }

        static string UseErrorMessage(string reason, string fallback)
        {
            // reason must not be null, because its Length is read. An empty reason falls back, and
            // a null fallback gives "".
            return reason.Length > 0 ? L.T(reason) : fallback ?? "";
        }

        /// <summary>Rejects a task list the page could not draw.</summary>
        static void ValidateTasks(IDictionary<string, object> data)
        {
            // A single non-dictionary row fails the whole list, so DrawPassTasks never silently
            // skips a task the server sent.
            if (CommerceData.Rows(data, "tasks").Any(row => !(row is IDictionary<string, object>)))
                throw new System.IO.InvalidDataException(L.T("服务端返回的数据格式无效。"));
        }

        void DrawStorefront()
        {
            SelectNavigation();
            var page = new StackPanel { Margin = new Thickness(22, 8, 22, 8) };
            // The first-purchase gift and the daily coin are drawn only on the shop tab.
            if (tab == "shop")
            {
                firstGiftPanel = new StackPanel { Visibility = Visibility.Collapsed };
                if (firstGift != null) DrawFirstGift(firstGiftPanel);
                // The gift panel starts collapsed and shows only if drawing the gift added
                // something to it.
                firstGiftPanel.Visibility = firstGiftPanel.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                page.Children.Add(firstGiftPanel);
                var daily = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
                // The click checks the penalty again, since the enabled state below was fixed at
                // draw time.
                var coin = StoreAction("领取每日免费贝币", () => DailyPenalized() ? Task.FromResult(false) : PassPost("/reward/daily-free-shell-coin", null), false);
                coin.IsEnabled = !DailyPenalized();
                daily.Children.Add(coin);
                dailyPenaltyText = Text("", 14);
                dailyPenaltyText.Margin = new Thickness(12, 0, 0, 0);
                daily.Children.Add(dailyPenaltyText);
                UpdateDailyPenalty();
                // Value is present here because DailyPenalized returned true; the penalty clock is
                // set to the time left.
                if (DailyPenalized()) penaltyClock.Interval = DailyPenaltyUntil().Value - DateTime.UtcNow;
                page.Children.Add(daily);
            }
            var grid = new WrapPanel();
            foreach (IDictionary<string, object> item in StoreItems(offers))
            {
                string id = CommerceData.Text(item, "id");
                bool member = tab == "member";
                // The member tab orders by productId, and other tabs by rechargeId.
                string field = member ? "productId" : "rechargeId";
                decimal price = member ? MemberPrice(item) : RetailCents(Raw(item, "price"));
                var card = new StackPanel { Margin = new Thickness(12) };
                if (member)
                {
                    MonthlyView view = Membership(item);
                    card.Children.Add(Text(MonthlyTitle(item), 18));
                    foreach (string right in MonthlyRights(ProductType(item) == "BIG_MONTHLY_CARD")) card.Children.Add(Text(L.T(right), 13));
                    // A confirmed membership is shown first, then a normal one, then a trial.
                    MonthlyMember shown = view.Confirmed ?? view.Normal ?? view.Trial;
                    if (shown != null) card.Children.Add(Text(L.T("有效期至") + " " + BeijingDate(shown.Expiry), 13));
                    else if (view.Unknown) card.Children.Add(Text(L.T("账号状态正在确认"), 13));
                }
                else card.Children.Add(Text(string.Join(" · ", new[] { CommerceData.Text(item, "title"), RechargeTitle(item) }.Where(value => value.Length > 0)), 18));
                // An invalid price (-1) shows "—". The click checks availability again before
                // confirming.
                var buy = StoreAction(price < 0 ? "—" : OrderMoney(price), () => RetailProductAvailable(field, id) ? ConfirmPurchase(field, id, RetailOrderSelection(field, id).Name, price) : Task.FromResult(false));
                buy.IsEnabled = RetailProductAvailable(field, id);
                card.Children.Add(buy);
                grid.Children.Add(PassPanel(card, 300));
            }
            // With no cards, the page shows the catalog error or, when there is none, the
            // empty-catalog text.
            if (grid.Children.Count == 0) page.Children.Add(Text(storeCatalogError.Length > 0 ? storeCatalogError : L.T("暂无商品"), 16));
            page.Children.Add(grid);
            SizeStoreGrid(grid, 300, 4);
            // Each draw replaces the whole page.
            body.Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            StartStorefrontClock();
        }

        /// <summary>The first-purchase gift: buy it while eligible, then claim its next-day reward.</summary>
        void DrawStoreFirstGift(Panel parent)
        {
            if (firstGift == null) return;
            decimal price = CommerceData.Number(firstGift, "priceCents");
            var card = new StackPanel();
            card.Children.Add(Text(L.T("首充礼包"), 18));
            card.Children.Add(Text(CommerceData.Text(firstGift, "description"), 13));
            if (CommerceData.Flag(firstGift, "eligible") && !CommerceData.Flag(firstGift, "purchased"))
                card.Children.Add(StoreAction(OrderMoney(price), () => BuyFirstGift(price)));
            else if (CommerceData.Flag(CommerceData.Object(firstGift, "nextDayReward"), "available"))
                card.Children.Add(StoreAction("领取", ResumeFirstGiftClaim));
            // The card starts with two texts, so more than two means a buy or claim button was
            // added. A purchased gift with no reward to claim still shows; a gift with neither is
            // left out.
            if (card.Children.Count > 2 || CommerceData.Flag(firstGift, "purchased")) parent.Children.Add(PassPanel(card, 640));
        }

        void DrawPass()
        {
            SelectNavigation();
            var page = new DockPanel { Margin = new Thickness(22, 8, 22, 8) };
            var head = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            // Switching to levels redraws the whole pass page.
            head.Children.Add(PassSubTab("等级奖励", "levels", () => { passSection = "levels"; DrawPass(); return Task.FromResult(false); }));
            head.Children.Add(PassSubTab("每日任务", "tasks", ShowPassTasks));
            foreach (string key in new[] { "current", "previous" })
            {
                string shown = CommerceData.Text(CommerceData.Object(seasons, key), "season");
                // Buttons are offered for the current and previous seasons unless one is already
                // shown. Each lambda captures its own shown value.
                if (shown.Length > 0 && shown != season) head.Children.Add(Action(shown, () => { season = shown; return Load("pass"); }));
            }
            DockPanel.SetDock(head, Dock.Top);
            page.Children.Add(head);
            body.Content = page;
            if (passSection == "tasks")
            {
                taskHost = new ContentControl();
                page.Children.Add(taskHost);
                // The last known state, loading or failed, is drawn at once, before the new read.
                DrawPassTasks(taskFailed);
                // Load runs the queue once it has finished, so a reload also reads the tasks again.
                passTasks.Enqueue(LoadPassTasks);
                return;
            }
            IDictionary<string, object>[] tiers = PassTiers();
            var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            // The click checks readiness again, since the button's state may be stale.
            var claimAll = Action("一键领取", () => PassClaimsReady() && HasClaimableRewards() ? PassPost("/battle-pass/claim-all", new Dictionary<string, object> { { "season", season } }) : Task.FromResult(false), true);
            TrackPassAction(claimAll, delegate { claimAll.IsEnabled = PassClaimsReady() && HasClaimableRewards(); });
            actions.Children.Add(claimAll);
            // Index 0 is skipped, so the first tier never gets a buy button; null and purchased
            // tiers are skipped too.
            for (int index = 1; index < tiers.Length; index++)
            {
                IDictionary<string, object> pass = tiers[index];
                if (pass == null || CommerceData.Flag(pass, "purchased")) continue;
                string product = CommerceData.Text(pass, "productId"), name = TierName(index);
                decimal price = OrderCents(pass, "rmbPrice");
                actions.Children.Add(PassAction(name + " " + OrderMoney(price), () => PassProductAvailable(product) ? ConfirmPurchase("productId", product, name, price) : Task.FromResult(false)));
            }
            // FirstOrDefault gives null when no tier has a level product, and then no level button
            // is added.
            string levelProduct = tiers.Where(pass => pass != null).Select(pass => CommerceData.Text(pass, "levelProductId")).FirstOrDefault(id => id.Length > 0);
            if (levelProduct != null) actions.Children.Add(PassAction("购买等级", () => LevelPurchase(levelProduct)));
            actions.Children.Add(PassAction("升级券", Coupon));
            IDictionary<string, object> bundle = CommerceData.Object(passData, "bundle");
            if (CommerceData.Flag(bundle, "canPurchase") && PassProductAvailable(CommerceData.Text(bundle, "productId")))
                actions.Children.Add(PassAction(CommerceData.Text(bundle, "name") + " " + OrderMoney(CommerceData.Number(bundle, "priceCents")), () => ConfirmPurchase("productId", CommerceData.Text(bundle, "productId"), CommerceData.Text(bundle, "name"), CommerceData.Number(bundle, "priceCents"))));
            if (CommerceData.Flag(bundle, "purchased") && !CommerceData.Flag(bundle, "bonusGranted"))
                actions.Children.Add(PassAction("领取礼包赠送", () => PassPost("/battle-pass/bundle/bonus", new Dictionary<string, object> { { "season", season } })));
            DockPanel.SetDock(actions, Dock.Top);
            page.Children.Add(actions);
            // The current level is the highest across tiers, or 0 with none.
            int current = (int)tiers.Where(pass => pass != null).Select(pass => CommerceData.Number(pass, "level")).DefaultIfEmpty(0).Max();
            // At most 1000 columns; Math.Max below keeps at least one even when no tier gives a
            // maximum.
            int last = (int)Math.Min(1000, tiers.Where(pass => pass != null).Select(pass => CommerceData.Number(pass, "maxLevel")).DefaultIfEmpty(0).Max());
            passTracks = HorizontalList();
            passTracks.ItemTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(PassLevelTile)) };
            passColumns = new PassColumnRange(1, Math.Max(1, last), level =>
            {
                RewardRow[][] rows = tiers.Select(pass => pass == null ? new RewardRow[0] : CommerceData.Rows(pass, "rewards").OfType<IDictionary<string, object>>()
                    .Where(reward => CommerceData.Number(reward, "level") == level)
                    .Select(reward => new RewardRow { Owner = this, Reward = reward, Pass = pass, PassId = CommerceData.Text(pass, "id"), Season = season }).ToArray()).ToArray();
                // Each column is as wide as the longest tier row at that level: 3 rewards give 3 *
                // 116 + 8 = 356, and none give 124. A null tier gives an empty row.
                return new PassLevel { Level = level, Current = level == current, RowHeight = PassTrackRowHeight(), Width = Math.Max(1, rows.Max(row => row.Length)) * 116 + 8, Rows = rows };
            });
            passTracks.ItemsSource = passColumns;
            page.Children.Add(passTracks);
        }

        void DrawPassTasks(bool failed)
        {
            // The failed state is kept even without a host, so the next DrawPass redraws it.
            taskFailed = failed;
            if (taskHost == null) return;
            var list = new StackPanel();
            if (failed) list.Children.Add(Action("重试", () => { ReloadPassTasks(); return Task.FromResult(false); }));
            else if (taskData == null) list.Children.Add(Text(L.T("正在加载…"), 14));
            else foreach (IDictionary<string, object> task in CommerceData.Rows(taskData, "tasks").OfType<IDictionary<string, object>>())
                list.Children.Add(Text(CommerceData.Text(task, "title") + "  " + CommerceData.Number(task, "progress") + "/" + CommerceData.Number(task, "target")
                    + (CommerceData.Flag(task, "completed") ? " · " + L.T("已完成") : ""), 15));
            taskHost.Content = list;
        }

        private sealed partial class PassOrderBook
        {
            /// <summary>Each order performs at most one status query at a time; repeated calls share it.</summary>
            Task<PassOrderResult> Begin(NativeCommerceClient client, OwnedPassOrder order, PassOrderResult known)
            {
                Task<PassOrderResult> existing;
                // A check already running for this order is returned, so repeated calls share it.
                if (checks.TryGetValue(order, out existing)) return existing;
                var completion = new TaskCompletionSource<PassOrderResult>();
                // The task is registered before Complete starts, so a call made while Complete
                // runs gets the same task.
                checks.Add(order, completion.Task);
                Complete(client, order, completion, known);
                return completion.Task;
            }
        }
    }
}

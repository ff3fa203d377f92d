/*
 * Part of the season-pass commerce control: it validates the server's pass catalog, resolves a
 * chosen product to a tier, and builds the payment, receipt and reward-page dialogs.
 * NormalizePassCatalog turns a raw snapshot into copies with checked identities and numeric fields
 * rewritten through ServerNumber. PassTiers then reads that data back as three fixed slots (free,
 * first paid, second paid), which OrderSelection and ShowPaymentReceipt index into. ClaimReceipt
 * splits granted rewards into pages of four on grantQueue, and ShowGrantPage shows them one at a
 * time, moving to the next page when the current one is confirmed. UI work runs on the dispatcher,
 * with QueuePassTasks running queued async tasks one at a time.
 */
namespace SelreRa
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using MediaColor = System.Windows.Media.Color;
    using MediaColors = System.Windows.Media.Colors;
    using MediaPoint = System.Windows.Point;

    internal sealed partial class NativeCommerceSurface : UserControl, IDisposable
    {
        private static IDictionary<string, object> NormalizePassCatalog(
            IDictionary<string, object> snapshot)
        {
            // The phase must be exactly "active" or "claim-only". The season must be four digits,
            // a hyphen and a month from 01 to 12. The \A and \z anchors match the whole string, so
            // a trailing newline also fails, which $ would let through.
            if ((CommerceData.Text(snapshot, "phase") != "active"
                        && CommerceData.Text(snapshot, "phase") != "claim-only")
                    || !Regex.IsMatch(
                        CommerceData.Text(snapshot, "season"),
                        "\\A[0-9]{4}-(0[1-9]|1[0-2])\\z"))
                throw new InvalidDataException(L.T("服务端返回的数据格式无效。"));
            // Copies the snapshot's top-level entries, so the writes below change the copy and not
            // the caller's dictionary. Nested pass, reward, bundle, coupon and inventory
            // dictionaries are also replaced with copies.
            Dictionary<string, object> result = new Dictionary<string, object>(snapshot);
            object value;
            // The passes entry must be an object array; any other type becomes null here and is
            // rejected. An empty array is accepted, while more than three rows fail.
            object[] rows = result.TryGetValue("passes", out value)
                ? value as object[] : null;
            if (rows == null || rows.Length > 3) throw new InvalidDataException(
                L.T("服务端返回的数据格式无效。"));
            // Prices must be unique because PassTiers later assigns tiers by sorting on price. Ids
            // must be unique so each product identity maps to one row.
            var prices = new HashSet<decimal>();
            var identifiers = new HashSet<string>();
            var tiers = new List<object>();
            int paidCatalogCount = 0;
            foreach (object source in rows)
            {
                var pass = source as IDictionary<string, object>;
                // Rejects the whole catalog if any row is not a dictionary, has a negative
                // OrderCents price, or repeats a price already seen.
                if (pass == null
                        || OrderCents(pass, "rmbPrice") < 0m
                        || !prices.Add(OrderCents(pass, "rmbPrice")))
                    throw new InvalidDataException(L.T(
                        "请求失败或三档配置无法唯一对应，请刷新后重试。"));
                var copy = new Dictionary<string, object>(pass);
                string id = CommerceData.Text(copy, "id");
                // Protocol identity is a short ASCII whole number.
                if (id.Length < 1 || id.Length > 20
                        || id.Any(c => c < '0' || c > '9')
                        || !identifiers.Add(id))
                    throw new InvalidDataException(L.T("服务端返回的数据格式无效。"));
                // The counter only advances for rows priced above zero, because && stops
                // evaluating first. With prices 0, 68 and 128 the count reaches 2 and passes; with
                // 30, 68 and 128 the third paid row fails. Since prices are unique, at most one
                // row can be free.
                if (OrderCents(copy, "rmbPrice") > 0m
                    && ++paidCatalogCount > 2)
                    throw new InvalidDataException(L.T(
                        "请求失败或三档配置无法唯一对应，请刷新后重试。"));
                // Each numeric field is rewritten with ServerNumber using a ceiling of 10^12.
                // Later readers see that result instead of the raw server value.
                foreach (string numeric in new[] { "rmbPrice", "level", "maxLevel", "exp" })
                    copy[numeric] = ServerNumber(copy, numeric,
                        1000000000000m);
                // Each pass must carry a rewards object array of at most 5000 entries. An empty
                // array is allowed.
                object[] rewardRows = copy.TryGetValue("rewards", out value)
                    ? value as object[] : null;
                if (rewardRows == null || rewardRows.Length > 5000)
                    throw new InvalidDataException(L.T("服务端返回的数据格式无效。"));
                var rewards = new List<object>();
                var rewardIdentifiers = new HashSet<string>();
                foreach (object rewardSource in rewardRows)
                {
                    var reward = rewardSource as IDictionary<string, object>;
                    string rewardIdentifier = CommerceData.Text(reward, "id");
                    string rewardType = CommerceData.Text(reward, "type");
                    // Reward ids must be 1 to 128 characters and unique within this pass only; the
                    // set is rebuilt for each pass. Because && binds tighter than ||, the last
                    // test rejects any type other than "coin" or "item".
                    if (reward == null || rewardIdentifier.Length == 0
                            || rewardIdentifier.Length > 128
                            || !rewardIdentifiers.Add(rewardIdentifier)
                            || rewardType != "coin" && rewardType != "item")
                        throw new InvalidDataException(L.T(
                            "服务端返回的数据格式无效。"));
                    // Only level and quantity are normalized. Other reward fields are copied
                    // unchanged.
                    var safe = new Dictionary<string, object>(reward);
                    safe["level"] = ServerNumber(reward, "level",
                        1000000000000m);
                    safe["quantity"] = ServerNumber(reward, "quantity",
                        1000000000000m);
                    rewards.Add(safe);
                }
                copy["rewards"] = rewards.ToArray();
                tiers.Add(copy);
            }
            result["passes"] = tiers.ToArray();
            // The bundle is optional. Only priceCents is rewritten; its other fields are copied as
            // they are.
            IDictionary<string, object> bundle = CommerceData.Object(snapshot, "bundle");
            if (bundle != null)
            {
                var safeBundle = new Dictionary<string, object>(bundle);
                safeBundle["priceCents"] = ServerNumber(bundle, "priceCents",
                    1000000000000m);
                result["bundle"] = safeBundle;
            }
            IDictionary<string, object> coupon = CommerceData.Object(snapshot, "levelCoupon");
            if (coupon != null)
            {
                var safeCoupon = new Dictionary<string, object>(coupon);
                safeCoupon["quantity"] = ServerNumber(coupon, "quantity",
                    1000000000000m);
                result["levelCoupon"] = safeCoupon;
            }
            // Unlike passes, inventory rows that are not dictionaries are dropped without error. A
            // missing inventory still becomes an empty array, so readers always find one.
            var inventoryRows = new List<object>();
            object[] items = result.TryGetValue("inventory", out value)
                ? value as object[] : null;
            if (items != null)
                foreach (IDictionary<string, object> row in items.OfType
                             <IDictionary<string, object>>())
                {
                    var copy = new Dictionary<string, object>(row);
                    copy["quantity"] = ServerNumber(row, "quantity",
                        1000000000000m);
                    inventoryRows.Add(copy);
                }
            result["inventory"] = inventoryRows.ToArray();
            return result;
        }
        /// <summary>
        /// Resolves a product id to a tier. Each slot's levelProductId is checked before its
        /// productId, so a slot matching both is treated as a level purchase. Levels come from that
        /// slot's levelPurchase object. If nothing matches, an empty view is returned, and
        /// ShowPassPayment shows "—" for its null fields.
        /// </summary>
        private PassOrderView OrderSelection(string product)
        {
            // PassTiers always returns three slots, so the fixed loop bound is in range; empty
            // slots are null and skipped.
            IDictionary<string, object>[] tiers = PassTiers();
            for (int index = 0; index < 3; index++)
            {
                IDictionary<string, object> pass = tiers[index];
                if (pass == null) continue;
                bool levels = CommerceData.Text(pass, "levelProductId") == product;
                if (!levels
                    && CommerceData.Text(pass, "productId") != product) continue;
                return new PassOrderView
                {
                    Name = CommerceData.Text(pass, "name"),
                    Tier = TierName(index),
                    Purchase = levels ? "levels" : "unlock",
                    Levels = levels ? (int)CommerceData.Number(
                        CommerceData.Object(pass, "levelPurchase"), "levels") : 0
                };
            }
            return new PassOrderView();
        }
        private void ShowPassPayment(
            IDictionary<string, object> result,
            UIElement qrPictures,
            List<string> ids,
            bool qr,
            DateTime deadline)
        {
            Button close = DismissPass("关闭");
            Grid body = new Grid();
            // With a QR code the summary gets a fixed 260-pixel column and the QR pictures fill a
            // second column. Without one, the summary takes the whole width.
            body.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = qr ? new GridLength(260) : new GridLength(1, GridUnitType.Star)
            });
            if (qr) body.ColumnDefinitions.Add(new ColumnDefinition());
            StackPanel summary = new StackPanel
            {
                Margin = new Thickness(0, 0, qr ? 24 : 0, 0)
            };
            PassOrderView order = creatingPassOrder ?? new PassOrderView();
            summary.Children.Add(DesktopOverlay.Body(L.T("所选商品")));
            summary.Children.Add(Copy(order.Tier ?? "—", 20));
            summary.Children.Add(Copy(order.Name ?? "—", 16));
            summary.Children.Add(Copy(order.Purchase == "levels"
                ? L.F("+{0}级", order.Levels)
                : order.Purchase == "unlock" ? L.T("解锁") : "—", 14));
            decimal remainingCents = OrderCents(result, "remainingAmountCents");
            decimal usedCents = OrderCents(result, "voucherUsedAmountCents");
            // The order total is rebuilt as remaining plus voucher. For example, 1800 remaining
            // plus 500 used shows 2300. If either part is negative or the sum exceeds 10^12, -1 is
            // passed to OrderMoney instead.
            decimal originalCents = remainingCents >= 0m && usedCents >= 0m
                && remainingCents + usedCents <= 1000000000000m
                    ? remainingCents + usedCents : -1m;
            foreach (KeyValuePair<string, decimal> row in new[]
            {
                new KeyValuePair<string, decimal>("订单总额", originalCents),
                new KeyValuePair<string, decimal>("代金券抵扣", usedCents),
                new KeyValuePair<string, decimal>("剩余应付", remainingCents)
            })
            {
                DockPanel money = new DockPanel
                {
                    Margin = new Thickness(0, 12, 0, 0)
                };
                // The untranslated key is used both as the text for L.T and in the Tag. The
                // remaining amount is drawn at 28 points so it stands out from the other two rows.
                TextBlock value = Copy(OrderMoney(row.Value),
                    row.Key == "剩余应付" ? 28 : 18);
                value.Tag = "order-amount-" + row.Key;
                value.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                DockPanel.SetDock(value, Dock.Right);
                money.Children.Add(value);
                money.Children.Add(Copy(L.T(row.Key), 16));
                summary.Children.Add(money);
            }
            summary.Children.Add(Copy(L.T("金额来自本次订单，单位为人民币。"), 14));
            body.Children.Add(summary);
            if (qr)
            {
                Grid.SetColumn(qrPictures, 1);
                body.Children.Add(qrPictures);
            }
            DockPanel actions = new DockPanel();
            // The query button checks the order ids shown in this dialog. TrackPassAction re-runs
            // its enable rule, keeping it disabled while a request or order check is running or
            // after disposal.
            Button query = Action(qr ? "我已支付" : "查询支付状态",
                () => CheckOrders(ids), true, false);
            TrackPassAction(query, () => query.IsEnabled =
                !pending && !checkingOrders && !disposed);
            // In a DockPanel the last child fills the rest. So query sits furthest right, close
            // sits to its left, and the status text takes the remaining space.
            DockPanel.SetDock(query, Dock.Right);
            actions.Children.Add(query);
            DockPanel.SetDock(close, Dock.Right);
            actions.Children.Add(close);
            actions.Children.Add(PassStatus());
            ShowPassEditor("pass-payment", DesktopOverlay.Dialog(
                L.T(qr ? "扫码完成支付" : "代金券抵扣 · 查询订单"),
                body, actions, qr ? 900 : 560));
            // The state is set after the dialog is shown. The id list is copied into an array, so
            // later changes to the caller's list do not affect it, and passPaymentNext is set five
            // seconds ahead in UTC.
            passDialogUpdate = null;
            passPaymentIds = ids.ToArray();
            passPaymentDeadline = deadline;
            passPaymentNext = DateTime.UtcNow.AddSeconds(5);
            FocusCommerce(close);
        }
        /// <summary>
        /// Builds the confirmation shown after an order is processed. An empty message adds no
        /// line. The rights summary appears only when a refresh succeeded, the pass tab is open and
        /// the snapshot is ready; otherwise a fallback asks the user to reopen the pass and check.
        /// </summary>
        private void ShowPaymentReceipt(bool refreshed, string message)
        {
            var messages = new List<string>();
            if (message.Length > 0) messages.Add(message);
            if (refreshed && tab == "pass" && PassSnapshotReady())
            {
                // A tier counts as owned only if it is paid (price above zero) and flagged
                // purchased, so the free slot is never listed. With no owned tier, the localized
                // "none" text is shown.
                IDictionary<string, object>[] owned = PassTiers()
                    .Where(p => p != null && CommerceData.Number(p, "rmbPrice") > 0m
                        && CommerceData.Flag(p, "purchased")).ToArray();
                messages.Add(L.F("已确认{0}期权益：{1}", season, owned.Length == 0
                    ? L.T("无") : string.Join(" / ", owned.Select(p => CommerceData.Text(p, "name")))));
                foreach (IDictionary<string, object> pass in owned)
                    messages.Add(CommerceData.Text(pass, "name") + " · " + L.T("等级") + " "
                        + CommerceData.Number(pass, "level") + "/" + CommerceData.Number(pass, "maxLevel"));
                IDictionary<string, object> bundleReceipt = CommerceData.Object(passData, "bundle");
                // The bonus line is added only when the bundle reports bonusGranted. Its granted
                // levels and coupon levels are rewritten with the same 10^12 ceiling.
                if (CommerceData.Flag(bundleReceipt, "bonusGranted"))
                {
                    IDictionary<string, object> bonus = CommerceData.Object(
                        bundleReceipt, "bonus");
                    messages.Add(L.F("本期赠送记录：提升{0}级＋{1}张等级券",
                        ServerNumber(bonus, "grantedLevels", 1000000000000m),
                        ServerNumber(bonus, "couponLevels", 1000000000000m)));
                }
            }
            else messages.Add(L.T("订单已处理，权益刷新尚未成功。请重新打开战令核对权益及代金券余额。"));
            StackPanel body = new StackPanel();
            foreach (string line in messages)
            {
                TextBlock item = DesktopOverlay.Body(line);
                item.Margin = new Thickness(0, 8, 0, 0);
                body.Children.Add(item);
            }
            Button dismiss = DismissPass("知道了", true);
            dismiss.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            ShowPassEditor("pass-receipt", DesktopOverlay.Dialog(
                L.T("订单处理完成"), body, dismiss, 560));
            passDialogUpdate = null;
            FocusCommerce(dismiss);
        }
        /// <summary>
        /// Turns a claim response into a summary message and reward pages. granted is true only if
        /// at least one coin or item row was produced. With no received object it returns a sync
        /// message and queues nothing.
        /// </summary>
        private string ClaimReceipt(IDictionary<string, object> response, out bool granted)
        {
            granted = false;
            IDictionary<string, object> received = CommerceData.Object(response, "received");
            if (received == null) return L.T("奖励状态已同步。");
            var rows = new List<Grant>();
            decimal coins = ServerNumber(received, "coins",
                1000000000000m);
            decimal itemCount = 0m;
            if (coins > 0m) rows.Add(new Grant
            {
                Name = L.T("贝币"), Remark = "", Quantity = coins
            });
            object value;
            object[] items = received.TryGetValue("items", out value)
                ? value as object[] : null;
            if (items != null)
                foreach (IDictionary<string, object> item in items.OfType
                             <IDictionary<string, object>>())
                {
                    string id = CommerceData.Text(item, "itemCode");
                    string name = CommerceData.Text(item, "itemName");
                    string remark = CommerceData.Text(item, "remark");
                    decimal quantity = ServerNumber(item, "quantity",
                        1000000000000m);
                    // Items with an empty code or a quantity of zero or less are skipped. The code
                    // and name are cut to 100 and 160 characters. A remark longer than 600
                    // characters is dropped entirely rather than shortened, and the name falls
                    // back to the code when empty.
                    if (id.Length == 0 || quantity <= 0m) continue;
                    if (id.Length > 100) id = id.Substring(0, 100);
                    if (name.Length > 160) name = name.Substring(0, 160);
                    itemCount += quantity;
                    rows.Add(new Grant
                    {
                        Name = name.Length > 0 ? name : id,
                        Remark = remark.Length <= 600 ? remark : "",
                        Quantity = quantity,
                        Item = true
                    });
                }
            granted = rows.Count > 0;
            // Rows are queued in pages of four, in order. Nine rows become pages of 4, 4 and 1.
            // receipts.Changed is then raised once for the whole batch.
            for (int offset = 0; offset < rows.Count; offset += 4)
                grantQueue.Enqueue(rows.Skip(offset).Take(4).ToArray());
            if (receipts.Changed != null) receipts.Changed();
            // The item total is shown as 0 if it exceeds 10^12. The coin amount is shown as
            // returned by ServerNumber.
            return rows.Count == 0 ? L.T("本次没有新增到账奖励，领取状态已刷新。")
                : L.F("本次到账：{0}贝币、{1}件道具。",
                    coins, itemCount <= 1000000000000m ? itemCount : 0m);
        }
        private void ShowGrantPage()
        {
            // Nothing is shown after disposal, or while the control is hidden unless
            // receiptExternal is set, or when there is no active page and the queue is empty. &&
            // binds tighter than ||, so these are three separate conditions.
            if (disposed || !receiptExternal && !IsVisible || receipts.Active == null
                && grantQueue.Count == 0) return;
            // An active page left in receipts is shown again before a new page is dequeued.
            // activeGrantPage records which page the current dialog belongs to.
            Grant[] page = receipts.Active ?? grantQueue.Dequeue();
            receipts.Active = page;
            activeGrantPage = page;
            int index = 0;
            StackPanel body = new StackPanel();
            ContentControl art = new ContentControl { Height = 144 };
            body.Children.Add(art);
            TextBlock quantity = Copy("", 20);
            quantity.TextAlignment = System.Windows.TextAlignment.Center;
            body.Children.Add(quantity);
            StackPanel copyPanel = new StackPanel();
            TextBlock name = Copy("", 22);
            TextBlock remark = Copy("", 16);
            copyPanel.Children.Add(name); copyPanel.Children.Add(remark);
            ScrollViewer details = new ScrollViewer {
                Content = copyPanel, MaxHeight = 160,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Thickness(0, 12, 0, 24),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Top
            };
            body.Children.Add(details);
            DockPanel actions = new DockPanel();
            TextBlock count = Copy("", 16);
            // The closures share index, so the arrows and show() always agree on the current item.
            // Art falls back to a warehouse or coin image when a grant has none.
            Action show = () => {
                Grant grant = page[index];
                Image picture = Art(grant.Art
                    ?? (grant.Item ? "warehouse" : "coin"), 140);
                picture.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                art.Content = picture;
                quantity.Text = "× " + grant.Quantity;
                name.Text = grant.Name;
                remark.Text = grant.Remark;
                count.Text = (index + 1) + "/" + page.Length;
                details.ScrollToTop();
            };
            // Arrows appear only for pages with more than one item and wrap around. On a page of
            // 3, previous from item 1 goes to 3, and next from 3 goes back to 1. The
            // ReferenceEquals guard makes buttons of a replaced dialog do nothing.
            if (page.Length > 1)
            {
                Button previous = ReceiptAction("上一项", () => {
                    if (ReferenceEquals(activeGrantPage, page))
                    { index = index == 0 ? page.Length - 1 : index - 1; show(); }
                });
                DockPanel.SetDock(previous, Dock.Left);
                actions.Children.Add(previous);
                Button next = ReceiptAction("下一项", () => {
                    if (ReferenceEquals(activeGrantPage, page))
                    { index = index == page.Length - 1 ? 0 : index + 1; show(); }
                });
                DockPanel.SetDock(next, Dock.Left);
                actions.Children.Add(next);
                DockPanel.SetDock(count, Dock.Left);
                actions.Children.Add(count);
            }
            Button confirm = new Button { Content = L.T("确认"),
                Style = ElectronDesktopTheme.Style("DialogPrimaryButton"), MinHeight = 40, Width = 120,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            // Dismissal is ignored while receiptBlocked is set or when this dialog no longer owns
            // the active page. Otherwise the state is cleared before the editor closes, and
            // ShowGrantPage opens the next queued page. Exposing the action through
            // passReceiptDismiss lets other code close the page the same way.
            Action dismiss = () => {
                if (receiptBlocked || !ReferenceEquals(activeGrantPage, page)) return;
                activeGrantPage = null; receipts.Active = null; passReceiptDismiss = null;
                CloseGrantEditor(); if (grantQueue.Count > 0) ShowGrantPage(); };
            confirm.Click += delegate { dismiss(); };
            actions.Children.Add(confirm);
            passReceiptDismiss = dismiss;
            // show() fills the first item before the dialog is handed to ShowGrantEditor, so it
            // never opens blank.
            show();
            ShowGrantEditor(DesktopOverlay.Dialog(L.F("您已获得{0}件物品", page.Length),
                body, actions, 640), confirm);
        }
        /// <summary>
        /// Reads tiers from the stored passData, so the count and unique-price rules are checked
        /// again here. Ordering by price and taking the free row plus the first two paid rows gives
        /// fixed slots. For example, prices 0, 128 and 68 give [0, 68, 128]; without a free row the
        /// result is [null, 68, 128].
        /// </summary>
        private IDictionary<string, object>[] PassTiers()
        {
            IDictionary<string, object>[] tiers = CommerceData.Rows(passData, "passes")
                .OfType<IDictionary<string, object>>()
                .OrderBy(p => CommerceData.Number(p, "rmbPrice")).ToArray();
            if (tiers.Length > 3 || tiers.GroupBy(
                    p => CommerceData.Number(p, "rmbPrice")).Any(
                        g => g.Count() > 1))
                throw new InvalidDataException(L.T(
                    "请求失败或三档配置无法唯一对应，请刷新后重试。"));
            IDictionary<string, object>[] paid = tiers.Where(p => CommerceData.Number(
                p, "rmbPrice") > 0).ToArray();
            return new[] { tiers.FirstOrDefault(p => CommerceData.Number(p, "rmbPrice") == 0),
                paid.ElementAtOrDefault(0), paid.ElementAtOrDefault(1) };
        }
        /// <summary>
        /// Slot 0 and slot 1 get the first two names; every other value, including negatives, gets
        /// the last.
        /// </summary>
        private static string TierName(int tier)
            => L.T(tier == 0 ? "免费" : tier == 1 ? "精英通行证" : "豪华通行证");
        private static TextBlock Copy(string value, double size)
        {
            TextBlock text = Text(value, size); text.Margin = new Thickness(0); return text;
        }
        private Button PassSubTab(string text, string section, Func<Task> execute)
        {
            // The Tag "pass-" plus the section identifies the button. The selected section gets
            // its own background, border colour and a thicker bottom edge.
            Button button = Action(text, execute, false, false);
            bool selected = passSection == section;
            button.Tag = "pass-" + section;
            if (selected)
            {
                button.Background = ModernControls.Brush("#233F4C");
                button.BorderBrush = ModernControls.Brush("#D4BD87");
                button.BorderThickness = new Thickness(1, 1, 1, 2);
            }
            return button;
        }
        /// <summary>
        /// Runs queued async tasks one at a time on the dispatcher. CompareExchange lets only one
        /// loop drain the queue, so a second call exits at once while another loop is running. Each
        /// task resumes on the UI context, and IdlePassTasks runs after every task, even one that
        /// failed.
        /// </summary>
        private void QueuePassTasks()
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                while (Interlocked.CompareExchange(ref passTaskRunning, 1, 0) == 0)
                {
                    while (passTasks.TryDequeue(out Func<Task> task))
                    {
                        try { await task().ConfigureAwait(true); }
                        catch (ObjectDisposedException) { }
                        catch (Exception exception) when (!(exception is IOException)
                            && !(exception is OperationCanceledException)
                            && exception.GetBaseException() is ObjectDisposedException)
                        { }
                        finally { IdlePassTasks(); }
                    }
                    // The flag is released before the queue is checked again. If a task arrived
                    // after the last TryDequeue but before the release, the loop claims the flag
                    // again, so that task is not left unprocessed.
                    Interlocked.Exchange(ref passTaskRunning, 0);
                    if (passTasks.IsEmpty) break;
                }
            }));
        }
        private TextBlock PassStatus()
        {
            // Binding to the status object's Text property keeps this label updated without
            // rebuilding the dialog.
            TextBlock text = Copy("", 14);
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Text")
                { Source = status }); return text;
        }
        /// <summary>
        /// Parses with the invariant culture, treating times without a zone as UTC, then adds eight
        /// hours to display UTC+8. 16:30 UTC shows as 00:30 on the next day. Text that cannot be
        /// parsed shows "—".
        /// </summary>
        private static string BeijingDate(string raw)
        {
            DateTime date;
            if (!DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date))
                return "—";
            return date.AddHours(8).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }
        private Button DismissPass(string caption, bool primary = false)
        {
            Button button = new Button { Content = L.T(caption), Margin = new Thickness(4, 0, 4, 0) };
            DesktopOverlay.ActionButton(button, primary, false);
            // Closes the payment state and then the overlay, and does nothing once the control is
            // disposed.
            button.Click += delegate { if (!disposed) { ClosePassPayment(); ClosePassOverlay(); } };
            return button;
        }
        private Button ReceiptAction(string caption, Action execute)
        {
            // Only the exact caption "上一项" gets the left chevron and the receipt-prev tag; any
            // other caption gets the right chevron. Because the button shows only an icon, the
            // caption is used for its tooltip and automation name.
            bool previous = caption == "上一项";
            Button button = new Button
            {
                Content = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(previous
                        ? "M 10,1 L 2,9 L 10,17" : "M 2,1 L 10,9 L 2,17"),
                    Stroke = ModernControls.Brush("#EDF6FA"), StrokeThickness = 2,
                    Width = 10, Height = 18, Stretch = Stretch.Uniform
                },
                Tag = previous ? "receipt-prev" : "receipt-next",
                Style = ElectronDesktopTheme.Style("DialogButton"), MinHeight = 40, MinWidth = 0,
                Width = 40, Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 4, 0), ToolTip = L.T(caption)
            };
            AutomationProperties.SetName(button, L.T(caption));
            button.Click += delegate { if (!disposed) execute(); };
            return button;
        }
        private Border PassPanel(UIElement child, double width)
            => DesktopOverlay.Surface(child, width, false);
    }
}

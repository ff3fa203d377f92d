/*
 * Runs the storefront side of the commerce control: it reads the player's account dictionary for
 * coin, voucher, monthly-card and penalty data, builds the account bar and product cards, and
 * drives voucher redemption and scan-to-pay checkout. The account dictionary is refreshed through
 * RefreshStoreAccount, which shares one in-flight request per generation; replacing `account` also
 * resets the cached monthly-membership rows. Async work captures `generation`, `passViewEpoch` or
 * the session token before awaiting and drops its result when any of them has moved on, so a
 * closed dialog or changed session never receives late updates. Rewards are split into batches on
 * `grantQueue` and announced through `receipts.Changed`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using SelreRa;

namespace SelreRa {
    internal sealed partial class NativeCommerceSurface : UserControl, IDisposable {
        /// <summary>
        /// Parses the player's vip rows only when `account` is a different object from the one last
        /// parsed, so repeated calls during one redraw reuse the same array. The cache is keyed on
        /// reference identity, not on content.
        /// </summary>
        private MonthlyMember[] MonthlyMembers() {
            if (!ReferenceEquals(memberAccount, account)) {
                memberAccount = account;
                members = CommerceData.Rows(CommerceData.Object(account, "player"), "vip")
                    .OfType<IDictionary<string, object>>()
                    .Select(row => {
                        // The expiry text is read once here for MemberUntil and again for Expiry;
                        // both read the same keys.
                        string expiry = WireText(Alias(row, "expiredAt", "expired_at"));
                        return new MonthlyMember {
                            Type = Convert.ToString(Alias(row, "type", "productType", "product_type"), CultureInfo.InvariantCulture),
                            Source = WireText(Raw(row, "source")),
                            Expiry = WireText(Alias(row, "expiredAt", "expired_at")),
                            Until = MemberUntil(expiry),
                            Blocked = WireFlag(Raw(row, "remainingExceedsSixMonths"))
                        };
                    })
                    .Where(row => row.Type.Length > 0
                        && (!row.Until.HasValue
                            || row.Until.Value <= new DateTime(1970, 1, 1)
                            || row.Until.Value > DateTime.UtcNow))
                    .ToArray();
            }
            return members;
        }

        /// <summary>
        /// Builds the card status for one product from the cached member rows of the same type.
        /// Confirmed is the row with the latest future expiry. Normal prefers that row unless it is
        /// a first-purchase gift, and otherwise takes the first non-gift row that is open-ended or
        /// unexpired. Trial is an unexpired gift row.
        /// </summary>
        private MonthlyView Membership(IDictionary<string, object> product) {
            string type = ProductType(product);
            var found = MonthlyMembers().Where(row => row.Type == type).ToArray();
            MonthlyMember confirmed = found
                .Where(row => row.Until.HasValue && row.Until.Value > DateTime.UtcNow)
                .OrderByDescending(row => row.Until.Value).FirstOrDefault();
            MonthlyMember paid = confirmed != null && confirmed.Source != "FIRST_PURCHASE_GIFT"
                ? confirmed : found.FirstOrDefault(row => row.Source != "FIRST_PURCHASE_GIFT"
                    && (!row.Until.HasValue || row.Until.Value > DateTime.UtcNow));
            MonthlyMember blocked = found.FirstOrDefault(row => row.Source != "FIRST_PURCHASE_GIFT");
            // Until the account is verified, Confirmed stays null and Unknown is true. Unknown is
            // also true when a paid row exists but no row has a confirmed future expiry, which
            // happens when that row has no expiry date.
            return new MonthlyView {
                Confirmed = storeAccountReady ? confirmed : null,
                Normal = paid,
                Trial = found.FirstOrDefault(row => row.Source == "FIRST_PURCHASE_GIFT"
                    && row.Until.HasValue && row.Until.Value > DateTime.UtcNow),
                Unknown = !storeAccountReady || (paid != null && confirmed == null),
                Blocked = blocked != null ? blocked.Blocked : Raw(product, "remainingExceedsSixMonths") is bool && (bool)Raw(product, "remainingExceedsSixMonths")
            };
        }
        /// <summary>
        /// Both known card types get fixed localized titles. Any other type falls back to the
        /// offer's own title.
        /// </summary>
        private static string MonthlyTitle(IDictionary<string, object> item) {
            string type = ProductType(item);
            return type == "BIG_MONTHLY_CARD" ? L.T("豪华月卡") : type == "SMALL_MONTHLY_CARD" ? L.T("精英月卡") : CommerceData.Text(item, "title");
        }

        /// <summary>
        /// The returned strings are display text for the big or small card rights and are not
        /// localized here.
        /// </summary>
        private static string[] MonthlyRights(bool big) {
            return big ? new[] { "①购买立得3000币，续费获得1000币，首次续费额外获得98元代金券", "②每天领取300币", "③每局取出补偿背包内物品次数+3", "④死亡重选技能时，待选技能+3", "⑤选英雄技能阶段，待选英雄+3" }
                : new[] { "①购买立得1000币，续费获得500币", "②每天领取100币", "③每局取出补偿背包内物品次数+1" };
        }

        private static Brush StoreGradient(string top, string bottom) {
            return new LinearGradientBrush((Color)ColorConverter.ConvertFromString(top),
                (Color)ColorConverter.ConvertFromString(bottom), new Point(0, 0), new Point(0, 1));
        }

        private static TextBlock StoreText(string value, double size, Brush ink = null) {
            TextBlock text = Text(value, size);
            text.Foreground = ink ?? ModernControls.Brush("#C9D3DC");
            return text;
        }

        /// <summary>
        /// The width is always measured at the original font size, so repeated calls cannot keep
        /// shrinking the text. Example: size 16 with a natural width of 300 and a limit of 200
        /// gives 16×200/300 ≈ 10.7, which is raised to the 11-point floor. Fitting runs again on
        /// Loaded because font properties can change once the element joins the tree.
        /// </summary>
        private static void FitStoreText(TextBlock text, double width) {
            double original = text.FontSize;
            Action fit = () => {
                var laid = new FormattedText(text.Text, L.Culture, FlowDirection.LeftToRight,
                    new Typeface(text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch),
                    original, text.Foreground);
                text.FontSize = laid.Width <= width ? original : Math.Max(11, original * width / laid.Width);
            };
            fit();
            text.Loaded += (s, a) => fit();
            text.ToolTip = text.Text;
        }

        /// <summary>
        /// Sets the shared store look on the generic Action button: theme style, no margin, a
        /// 38-pixel minimum height and 14-point text.
        /// </summary>
        private Button StoreAction(string text, Func<Task> execute, bool primary = true) {
            Button button = Action(text, execute, primary, false);
            button.Style = primary ? ElectronDesktopTheme.Style("PrimaryButton") : ElectronDesktopTheme.Style("Button");
            button.Margin = new Thickness(0);
            button.MinHeight = 38;
            button.FontSize = 14;
            return button;
        }

        /// <summary>
        /// Fits a card grid to the body width. Example: usable 1000, preferred 300, maximum 4 gives
        /// min(4, 1012/300 = 3) = 3 columns, so each column is (1000 − 24)/3 ≈ 325.3 and each card
        /// is 313.3 wide plus a 12-pixel right margin. Inner children of panel cards are reset to
        /// auto width so they follow their card.
        /// </summary>
        private void SizeStoreGrid(WrapPanel grid, int preferredWidth, int maximum) {
            Action update = delegate {
                double usable = Math.Max(0, body.ActualWidth - SystemParameters.VerticalScrollBarWidth - 2);
                // Before layout, ActualWidth is zero, so resizing waits for a real width.
                if (usable <= 0) {
                    return;
                }
                int columns = Math.Max(1, Math.Min(maximum, (int)((usable + 12) / preferredWidth)));
                double width = (usable - 12 * (columns - 1)) / columns;
                grid.Width = usable;
                foreach (FrameworkElement child in grid.Children) {
                    child.Width = Math.Max(1, width - 12);
                    child.Margin = new Thickness(0, 0, 12, 12);
                    Panel nested = child as Panel;
                    if (nested != null) {
                        foreach (FrameworkElement inner in nested.Children) {
                            inner.Width = double.NaN;
                        }
                    }
                }
            };
            SizeChangedEventHandler resized = delegate { update(); };
            // The SizeChanged handler is attached on Loaded and removed on Unloaded, so a grid
            // that has been removed from view stops resizing and does not stay attached to `body`.
            grid.Loaded += delegate {
                body.SizeChanged += resized;
                update();
            };
            grid.Unloaded += delegate { body.SizeChanged -= resized; };
        }

        private Border StoreCard(Panel parent, UIElement child, double height = 230) {
            Border card = new Border { VerticalAlignment = VerticalAlignment.Top, MinHeight = height, Padding = new Thickness(14), Margin = new Thickness(0, 0, 12, 12), BorderThickness = new Thickness(1), BorderBrush = ElectronDesktopTheme.Line, CornerRadius = new CornerRadius(8), Background = ModernControls.Brush("#191D25"), Child = child };
            parent.Children.Add(card);
            return card;
        }

        /// <summary>
        /// The account-bar controls are created only on the first call; later calls only refresh
        /// their text, labels and visibility.
        /// </summary>
        private void DrawStoreAccount() {
            if (storePersonaText == null) {
                storePersonaText = Text("", 18);
                storePersonaText.MaxWidth = 180;
                storePersonaText.TextWrapping = TextWrapping.NoWrap;
                storePersonaText.TextTrimming = TextTrimming.CharacterEllipsis;
                storeCoinText = Text("", 23);
                storeCoinText.Foreground = ModernControls.Brush("#DFC181");
                storeCoinText.Margin = new Thickness(28, 0, 28, 0);
                storeVoucherText = Text("", 18);
                voucherInput = new TextBox { FontSize = 17, MaxLength = 128, MinWidth = 190, MinHeight = 32, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(28, 0, 8, 0), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Background = ElectronDesktopTheme.Room, Foreground = ElectronDesktopTheme.Ink, BorderBrush = ElectronDesktopTheme.Line, Style = ElectronDesktopTheme.Style("Input") };
                voucherInput.TextChanged += StoreVoucherChanged;
                storeRedeemButton = StoreAction("兑换", RedeemVoucher, false);
                storeRedeemButton.Tag = "store-redeem";
                storeRetryButton = StoreAction("刷新", () => RefreshStoreAccount(), false);
                storeRetryButton.Margin = new Thickness(16, 0, 0, 0);
                foreach (UIElement item in new UIElement[] { storePersonaText, storeCoinText, storeVoucherText, voucherInput, storeRedeemButton, storeRetryButton })
                    accountBar.Children.Add(item);
            }

            IDictionary<string, object> player = CommerceData.Object(account, "player");
            // A negative amount is shown as a dash instead of a number.
            decimal gold = RetailCents(Alias(player, "gold", "money"));
            decimal voucher = RetailCents(Alias(player, "voucherRmbCents", "rmbCents"));
            storePersonaText.Text = session.Account.PersonaName;
            storePersonaText.ToolTip = session.Account.PersonaName;
            storeCoinText.Text = L.T("贝币") + "  " + (gold < 0 ? "—" : gold.ToString(CultureInfo.InvariantCulture));
            storeVoucherText.Text = L.T("代金券") + "  " + (voucher < 0 ? "—" : CommerceData.Money(voucher));
            voucherInput.Tag = L.T("输入代金券兑换码");
            voucherInput.ToolTip = voucherInput.Tag;
            AutomationProperties.SetHelpText(voucherInput, (string)voucherInput.Tag);
            AutomationProperties.SetName(voucherInput, L.T("兑换码"));
            storeRedeemButton.Content = L.T("兑换");
            storeRetryButton.Content = L.T("刷新");
            storeRetryButton.ToolTip = storeAccountError;
            // The voucher box and redeem button are hidden on the pass tab. Retry appears only on
            // other tabs, and only when a refresh error message is set.
            voucherInput.Visibility = storeRedeemButton.Visibility = tab == "pass" ? Visibility.Collapsed : Visibility.Visible;
            storeRetryButton.Visibility = tab != "pass" && storeAccountError.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Re-evaluates the redeem button because `pending` or the input text may have changed
            // since the last keystroke.
            StoreVoucherChanged(null, null);
        }

        private void StoreVoucherChanged(object sender, TextChangedEventArgs args) {
            // The button is found by the "store-redeem" tag set when it was created. It is enabled
            // only when nothing is pending and the trimmed code is not empty.
            Button button = accountBar.Children.OfType<Button>().FirstOrDefault(value => (string)value.Tag == "store-redeem");
            if (button != null) {
                button.IsEnabled = !pending && voucherInput.Text.Trim().Length > 0;
            }
        }

        /// <summary>
        /// A recharge id is valid only on the shop tab and needs a non-negative price. A product id
        /// is valid only on the member tab and must be a monthly card with a non-negative price
        /// that is not six-month blocked. Any other field name, or a hidden control, returns false.
        /// </summary>
        private bool RetailProductAvailable(string field, string id) {
            if (!IsVisible || (field != "rechargeId" && field != "productId")
                || (field == "rechargeId" && tab != "shop")
                || (field == "productId" && tab != "member")) {
                return false;
            }
            IDictionary<string, object> item = StoreItems(offers)
                .FirstOrDefault(row => CommerceData.Text(row, "id") == id);
            return item != null && (field == "rechargeId"
                ? RetailCents(Raw(item, "price")) >= 0
                : ProductType(item).Contains("MONTHLY_CARD") && MemberPrice(item) >= 0 && !Membership(item).Blocked);
        }

        /// <summary>
        /// An unknown id gives an empty selection. A monthly card is named like "title ×1". A
        /// recharge joins its title and recharge title with " · " and leaves out empty parts.
        /// </summary>
        private RetailSelection RetailOrderSelection(string field, string id) {
            IDictionary<string, object> item = StoreItems(offers)
                .FirstOrDefault(row => CommerceData.Text(row, "id") == id);
            return item == null ? new RetailSelection() : new RetailSelection {
                Name = field == "productId"
                    ? MonthlyTitle(item) + " ×1"
                    : string.Join(" · ", new[] { CommerceData.Text(item, "title"), RechargeTitle(item) }
                        .Where(value => value.Length > 0))
            };
        }

        private void QueueStoreCoins(decimal amount) {
            // Zero or negative amounts and cancelled sessions queue nothing, and no listener is
            // notified.
            if (amount <= 0 || session.Cancellation.IsCancellationRequested) return;
            grantQueue.Enqueue(new[] { new Grant { Name = L.T("贝币"), Quantity = amount, Art = "gold" } });
            if (receipts.Changed != null) receipts.Changed();
        }

        /// <summary>
        /// Accepts rewards as an array of rows, or as one dictionary. A dictionary that has a
        /// title/name/product key is one row; otherwise each of its values is treated as a row. Any
        /// other shape gives no grants.
        /// </summary>
        private static Grant[] StoreGrants(IDictionary<string, object> response) {
            object raw = Alias(response, "rewards", "rewardList", "grantedItems", "getItems", "goods");
            IDictionary<string, object> rewardMap = raw as IDictionary<string, object>;
            object[] rows = raw as object[] ?? (rewardMap != null
                ? (Alias(rewardMap, "title", "name", "product") == null ? rewardMap.Values.ToArray() : new object[] { rewardMap })
                : new object[0]);
            List<Grant> list = new List<Grant>();
            foreach (IDictionary<string, object> row in rows.OfType<IDictionary<string, object>>()) {
                string name = Convert.ToString(Alias(row, "title", "name", "product"), CultureInfo.InvariantCulture);
                // Rows with an empty name or a name longer than 4096 characters are skipped.
                if (name.Length == 0 || name.Length > 4096) continue;
                decimal quantity;
                // The quantity must parse as an invariant-culture number greater than zero. For
                // example "2.5" is accepted, while "0" or "abc" skips the row.
                if (!decimal.TryParse(Convert.ToString(Alias(row, "quantity", "goodsQuantity", "amount"), CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out quantity) || quantity <= 0) continue;
                string note = WireText(Raw(row, "remark"));
                string image = WireText(Alias(row, "pic", "image", "icon"));
                // A reward counts as coins when it has the coin name or its image ends in
                // goldIcon.png. Coin grants get the localized coin name, gold art and Item =
                // false. Remarks longer than 600 characters are dropped.
                bool coins = name == "贝币" || image.EndsWith("goldIcon.png", StringComparison.Ordinal);
                list.Add(new Grant { Name = coins ? L.T("贝币") : name, Quantity = quantity, Remark = note.Length <= 600 ? note : "", Item = !coins, Art = coins ? "gold" : "warehouse" });
            }
            return list.ToArray();
        }

        private void QueueStoreRewards(IDictionary<string, object> response) {
            Grant[] rows = StoreGrants(response);
            // Queues at most four grants per notice. For example, ten grants become batches of 4,
            // 4 and 2.
            for (int index = 0; index < rows.Length; index += 4) {
                grantQueue.Enqueue(rows.Skip(index).Take(4).ToArray());
            }
            // Listeners are notified even when no grants were queued.
            if (receipts.Changed != null) {
                receipts.Changed();
            }
        }

        private void ShowRetailPayment(IDictionary<string, object> result, UIElement pictures, List<string> ids, bool gift, DateTime deadline) {
            Button close = new Button { Content = L.T("关闭") };
            DesktopOverlay.ActionButton(close, false, false);
            AutomationProperties.SetName(close, L.T("关闭"));
            // Closing bumps `passViewEpoch`, so confirm or refresh calls still in flight for this
            // dialog see a changed view and do nothing. It also stops polling and clears the query
            // button reference.
            close.Click += delegate {
                passViewEpoch++;
                StopPaymentClock();
                ClosePassOverlay();
                retailQuery = null;
            };
            Grid paymentBody = new Grid();
            // A gift payment shows only the picture area in a 600-wide dialog. Other payments add
            // a 260-pixel order-details column, with the pictures in column 1, in a 900-wide
            // dialog.
            if (!gift)
                paymentBody.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
            paymentBody.ColumnDefinitions.Add(new ColumnDefinition());
            if (!gift) {
                StackPanel details = new StackPanel { Margin = new Thickness(0, 0, 24, 0) };
                details.Children.Add(StoreText(L.T("所选商品"), 16));
                details.Children.Add(StoreText(retailSelection == null ? "—" : retailSelection.Name, 24));
                decimal coins = CommerceData.Number(CommerceData.Object(result, "recharge"), "shellCoinNumber");
                if (coins > 0) {
                    details.Children.Add(StoreText(L.T("预计到账：") + " " + L.F("{0} 贝币", Decimal.Floor(coins)), 18));
                }
                decimal retailRemaining = RetailCents(Raw(result, "remainingAmountCents"));
                decimal retailVoucher = RetailCents(Raw(result, "voucherUsedAmountCents"));
                // The total is shown only when both parts are known (non-negative). Otherwise it
                // is -1, which OrderMoney receives as an unknown amount.
                decimal retailTotal = retailRemaining >= 0 && retailVoucher >= 0
                    ? RetailCents(retailRemaining + retailVoucher) : -1;
                foreach (var amount in new[] { new KeyValuePair<string, decimal>("订单总额", retailTotal),
                    new KeyValuePair<string, decimal>("代金券抵扣", retailVoucher),
                    new KeyValuePair<string, decimal>("剩余应付", retailRemaining) }) {
                    DockPanel line = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
                    TextBlock value = StoreText(OrderMoney(amount.Value), amount.Key == "剩余应付" ? 28 : 18);
                    // Each amount value is tagged with its row key so later code can find it.
                    value.Tag = "retail-amount-" + amount.Key;
                    DockPanel.SetDock(value, Dock.Right);
                    line.Children.Add(value);
                    line.Children.Add(StoreText(L.T(amount.Key), 16));
                    details.Children.Add(line);
                }
                details.Children.Add(StoreText(L.T("金额来自本次订单，单位为人民币。"), 14));
                paymentBody.Children.Add(details);
                Grid.SetColumn(pictures, 1);
            }
            paymentBody.Children.Add(pictures);
            DockPanel footer = new DockPanel();
            retailQuery = StoreAction("我已支付", () => CheckOrders(ids));
            DesktopOverlay.ActionButton(retailQuery, true, false);
            retailQuery.Margin = new Thickness(8, 0, 0, 0);
            retailQuery.Tag = "retail-query";
            DockPanel.SetDock(retailQuery, Dock.Right);
            footer.Children.Add(retailQuery);
            DockPanel.SetDock(close, Dock.Right);
            footer.Children.Add(close);
            footer.Children.Add(PassStatus());
            // The overlay must be shown before the clock starts, because each tick stops polling
            // as soon as `dialog` is hidden.
            ShowPassEditor("retail-payment", DesktopOverlay.Dialog(L.T("扫码完成支付"), paymentBody, footer, gift ? 600 : 900));
            passDialogUpdate = null;
            UpdateRetailQuery();
            StartPaymentClock(pictures, ids, deadline);
            FocusCommerce(close);
        }

        private void UpdateRetailQuery() {
            if (retailQuery != null) {
                // The "paid" button stays disabled while another action or an order check is
                // running, or after disposal.
                retailQuery.IsEnabled = !pending && !checkingOrders && !disposed;
            }
        }

        /// <summary>
        /// Stops both storefront timers. The query button reference is dropped so UpdateRetailQuery
        /// no longer changes a button that may be gone.
        /// </summary>
        private void StopStorefront() {
            membershipClock.Stop();
            penaltyClock.Stop();
            retailQuery = null;
        }

        private void StartStorefrontClock() {
            // The membership schedule runs only on the member tab. The penalty countdown runs only
            // on the shop tab while a penalty is active.
            if (tab == "member") ScheduleMembership();
            else if (tab == "shop" && DailyPenalized()) penaltyClock.Start();
        }

        private DateTime? DailyPenaltyUntil() {
            // The penalty object is looked for under the player first, then at the top level of
            // the account.
            IDictionary<string, object> penalty = CommerceData.Object(CommerceData.Object(account, "player"), "quickLeavePenalty")
                ?? CommerceData.Object(account, "quickLeavePenalty");
            DateTime blockedUntil;
            // The time is parsed as UTC. A missing or unreadable value gives null, which means no
            // penalty.
            return DateTime.TryParse(CommerceData.Text(penalty, "signInBlockedUntil"),
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out blockedUntil)
                ? blockedUntil : (DateTime?)null;
        }

        private void UpdateDailyPenalty() {
            if (dailyPenaltyText == null) return;
            DateTime? until = DailyPenaltyUntil();
            int seconds = until.HasValue
                ? (int)Math.Min(int.MaxValue, Math.Max(0, Math.Ceiling((until.Value - DateTime.UtcNow).TotalSeconds))) : 0;
            // Hours are not wrapped at 24: for example, 3725 seconds shows as 01:02:05, and 90000
            // seconds shows as 25:00:00. When no time is left, the text is cleared.
            dailyPenaltyText.Text = seconds > 0
                ? L.F("早退处罚{0}", string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", seconds / 3600, seconds / 60 % 60, seconds % 60))
                : "";
        }

        /// <summary>
        /// Callers in the same generation share one in-flight refresh. A new generation, or a
        /// refresh that has finished, starts a new request.
        /// </summary>
        private Task<bool> RefreshStoreAccount() {
            if (disposed) {
                return Task.FromResult(false);
            }
            if (accountRefresh != null && !accountRefresh.IsCompleted && accountRefreshGeneration == generation) {
                return accountRefresh;
            }
            accountRefreshGeneration = generation;
            accountRefresh = RefreshStoreAccountCore(generation, passViewEpoch);
            return accountRefresh;
        }

        private async Task<bool> RefreshStoreAccountCore(int request, int view) {
            string token = session.Account.SessionKey;
            try {
                IDictionary<string, object> player = await client.Post("/info");
                // Results for an older generation, another session token, a cancelled session or a
                // disposed control are discarded and return false.
                if (disposed || request != generation || session.Account.SessionKey != token || session.Cancellation.IsCancellationRequested) return false;
                // Replacing `account` with a new object also makes MonthlyMembers parse the vip
                // rows again.
                account = player;
                storeAccountReady = session.Account.Active;
                storeAccountError = storeAccountReady ? "" : L.T("账号状态正在确认");
                // The surface is redrawn unless it is still on the pass tab with the same view and
                // a visible overlay, so an open pass dialog is not rebuilt under the user.
                if (request != generation || tab != "pass" || view != passViewEpoch || !dialog.IsVisible) { DrawAccount(); Draw(); }
                return true;
            } catch (Exception error) {
                if (disposed || request != generation || session.Account.SessionKey != token || session.Cancellation.IsCancellationRequested) return false;
                // The error text depends on code substrings in the message. Otherwise it depends
                // on whether a cached account exists.
                string message = error.Message.Contains("20004") ? L.T("登录已情况") : error.Message.Contains("20001") ? L.T("服务器繁忙") : account != null ? L.T("凭证继续获取中") : L.T("商店继续获取中");
                // Without a cached account, the private shell message replaces the store in every
                // case. With one, the error is stored and shown only when this is still the
                // current pass view; otherwise the method returns false without touching the view.
                if (tab != "pass" || view != passViewEpoch) { if (account == null) body.Content = Text(message, 16); return false; }
                else if (account == null) body.Content = Text(message, 16);
                else { storeAccountError = message; DrawAccount(); Draw(); }
                return false;
            }
        }

    }
}

/*
 * Drives the store's purchase flows: resuming or confirming a tab offer, claiming the
 * first-purchase gift, and buying a season-pass level bundle from a reward-preview dialog. Each
 * flow writes into the shared dialog host, replacing its Content and making it visible, and then
 * hands payment to Purchase. The flows share the pending and disposed flags, the current tab and
 * season, the cached passData, and passViewEpoch. Before paying, every path checks again that the
 * state the player saw is still current, so a purchase is dropped if the tab, season or quote
 * changed in the meantime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace SelreRa
{
    internal sealed partial class NativeCommerceSurface : UserControl, IDisposable
    {
        /// <summary>
        /// Offers a pending-order resume first and only opens a new payment confirmation if there
        /// is none. The purchase runs only if the tab and season the player started from are still
        /// selected when they confirm.
        /// </summary>
        private async Task ResumePassPenalty(string field, string id, string title,
                                             decimal price)
        {
            // The tab and season are copied now so the confirm callback can compare them with the
            // live values after the dialog has been open for a while.
            string selectedTab = tab;
            string selectedSeason = season;
            // Pass offers are keyed per season and other tabs are keyed by tab. For example, tab
            // "pass", season "s1" and id "x" give "pass:s1:x", while tab "gold" and id "x" give
            // "gold:x".
            string prefix = selectedTab == "pass"
                ? "pass:" + season + ":" + id
                : selectedTab + ":" + id;
            // If an existing order for this key was resumed, no second confirmation is shown.
            if (await ResumePendingOffer(prefix)) return;
            await ConfirmOffer(title, price, delegate {
                // A tab or season switch after the dialog opened makes the callback finish with
                // false and skip Purchase.
                if (tab != selectedTab ||
                    (tab == "pass" && season != selectedSeason)) {
                    return Task.FromResult(false);
                }
                return Purchase(field, id, title, price);
            });
        }

        /// <summary>
        /// Claims the next-day reward of the first-purchase gift. Server errors and refused
        /// outcomes are thrown to the caller, while the finally block always clears pending and
        /// restores the body.
        /// </summary>
        private async Task ResumeFirstGiftClaim()
        {
            // The check order matters: ResumePendingOffer is only awaited after every cheap guard
            // has passed. A resumed pending order ends the claim here.
            if (pending || disposed || !IsVisible || tab != "shop" ||
                !firstGiftFresh || await ResumePendingOffer("shop:firstGift")) {
                return;
            }
            // This epoch is compared after the reload, so a status message is not written over a
            // view that has moved on.
            int epoch = passViewEpoch;
            pending = true;
            // The body is disabled together with setting pending, so the same claim cannot be
            // started twice while it is in flight.
            body.IsEnabled = false;
            try {
                IDictionary<string, object> r = await ReadFirstGift();
                // The gift is read again from the server rather than taken from the cache. The
                // claim is only posted while nextDayReward is still flagged available.
                if (r == null ||
                    !CommerceData.Flag(
                        CommerceData.Object(r, "nextDayReward"),
                        "available")) {
                    throw new InvalidOperationException(
                        L.T("请求未完成，请稍后重试。"));
                }
                IDictionary<string, object> result = await passOrderClient.Post(
                    "/first-purchase-gift/claim", null);
                IDictionary<string, object> order = result;
                string outcome = CommerceData.Text(order, "status");
                // Any status other than SUCCESS or RECEIVED is treated as an unconfirmed result,
                // and the player is asked to refresh the original order.
                if (outcome != "SUCCESS" && outcome != "RECEIVED") {
                    throw new NativeCommerceException(
                        L.T("暂时无法确认结果，请先刷新原订单再重试"),
                        200, true);
                }
                // The raw value is inspected so that coins are queued only for a SUCCESS with a
                // non-string, non-boolean amount. RECEIVED, which means already claimed, never
                // adds coins.
                object amount = Raw(order, "amount");
                if (outcome == "SUCCESS" && amount != null &&
                    !(amount is string) && !(amount is bool)) {
                    QueueStoreCoins(CommerceData.Number(order, "amount"));
                }
                if (!disposed) {
                    // The cached gift is marked CLAIMED before the reload, so the local copy no
                    // longer reports it as available.
                    IDictionary<string, object> gift =
                        CommerceData.Object(firstGift, "nextDayReward");
                    if (gift != null) {
                        gift["status"] = "CLAIMED";
                        gift["available"] = false;
                    }
                    await Load(tab);
                    // The success or already-claimed text is shown only if the control survived
                    // the reload, is still visible, and the epoch is unchanged.
                    if (!disposed && IsVisible && epoch == passViewEpoch) {
                        status.Text = L.T(
                            outcome == "RECEIVED" ? "已领取" : "领取成功");
                    }
                }
            } finally {
                // This runs on both success and failure. The body stays disabled if a load is
                // still running.
                pending = false;
                if (!disposed) body.IsEnabled = !loading;
            }
        }

        /// <summary>
        /// Builds the payment confirmation inside the shared dialog and runs confirm when the
        /// player accepts. When valid is supplied, the dialog becomes a required-input form, and
        /// acceptance is gated by valid both when the player clicks and when they press Enter.
        /// </summary>
        private async Task ConfirmOffer(string name, decimal price,
                                        Func<Task> confirm, bool closeOnConfirm = false,
                                        Func<bool> valid = null)
        {
            var source = dialog;
            // Without a dialog host, or once disposed, nothing is shown and confirm is never
            // called.
            if (source == null || disposed) return;
            string message = valid == null
                ? L.F("{0} {1}，是否立即完成支付？",
                    new object[] { name, Money(price) })
                : L.T("提交前请补全必须主动确认的信息。");
            TextBox explicitInput = null;
            string alipayOpenId = valid == null
                ? ""
                : AlipayOpenIdText(account);
            DockPanel head = new DockPanel {
                LastChildFill = true,
                Margin = new Thickness(24, 18, 22, 12)
            };
            Label title = new Label {
                Content = L.T(valid == null ? "确认购买" : "继续支付"),
                Style = StyleResource("cardTitle"),
                Padding = new Thickness(0)
            };
            DockPanel.SetDock(title, Dock.Left);
            head.Children.Add(title);
            Button close = NativeUi.TextButton("×", "close");
            DockPanel.SetDock(close, Dock.Right);
            close.Width = 30;
            close.Height = 30;
            close.ToolTip = L.T("关闭");
            head.Children.Add(close);

            DockPanel panel = new DockPanel { LastChildFill = true };
            panel.Children.Add(head);
            StackPanel content = new StackPanel {
                Margin = new Thickness(24, 0, 24, 12)
            };
            TextBlock text = NativeUi.Body(message, -1);
            text.Foreground = Brush("text");
            content.Children.Add(text);
            // The product card, the OpenID field and the renewal field are only built in the
            // required-input form.
            if (valid != null) {
                Border product = NativeUi.Panel("panelMuted", 3);
                product.Margin = new Thickness(0, 12, 0, 0);
                product.Padding = new Thickness(12);
                StackPanel productStack = new StackPanel();
                TextBlock name1 = new TextBlock {
                    Text = name,
                    Foreground = Brush("text"),
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                };
                productStack.Children.Add(name1);
                TextBlock cost = new TextBlock {
                    Text = L.F("应付 {0}", Money(price)),
                    Foreground = Brush("blue"),
                    Margin = new Thickness(0, 7, 0, 0),
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold
                };
                productStack.Children.Add(cost);
                product.Child = productStack;
                content.Children.Add(product);
                // On the shop and gold tabs, the shown amount is bound to requestSnapshot.price,
                // so this text follows that source instead of the price argument.
                if (tab == "shop" || tab == "gold") {
                    BindingOperations.SetBinding(cost, TextBlock.TextProperty,
                        new Binding("price") {
                            Source = requestSnapshot,
                            Mode = BindingMode.OneWay,
                            StringFormat = "应付 {0:0.00}"
                        });
                }

                // In the required-input form this replaces the message chosen above.
                text.Text = L.T("请补充必填信息。");
                // The OpenID box is only added when the account yields a value that IsAlipayOpenId
                // accepts.
                if (IsAlipayOpenId(alipayOpenId)) {
                    TextBox openIdBox = NativeUi.TextBox(alipayOpenId, false,
                        -1, "支付宝OpenID");
                    openIdBox.ToolTip = alipayOpenId;
                    ToolTipService.SetInitialShowDelay(openIdBox, 600);
                    ToolTipService.SetShowDuration(openIdBox, 20000);
                    TextBlock openIdLabel = NativeUi.Text(
                        L.T("购买账号 支付宝OpenID（长按复制）"), 12,
                        "muted", "textTrim");
                    openIdLabel.Margin = new Thickness(0, 12, 0, 3);
                    content.Children.Add(openIdLabel);
                    content.Children.Add(openIdBox);
                }
                // Only the shop tab gets the renewal-identity input. Its text changes are what
                // re-run valid to enable the pay button.
                if (tab == "shop") {
                    explicitInput = NativeUi.TextBox(
                        renewInvite == null
                            ? (RenewEntitlementId() ?? "")
                            : "", false, -1);
                    explicitInput.Text = firstGiftConfirmKey ?? "";
                    explicitInput.ToolTip = L.T("手机号 / 钉钉userid / OpenID");
                    ToolTipService.SetInitialShowDelay(explicitInput, 600);
                    ToolTipService.SetShowDuration(explicitInput, 20000);
                    TextBlock label = NativeUi.Text(
                        L.T(renewInvite == null
                            ? "老顾客续期身份 可选"
                            : "续期身份 已由邀请绑定"),
                        12, "muted", "textTrim");
                    label.Margin = new Thickness(0, 12, 0, 3);
                    content.Children.Add(label);
                    content.Children.Add(explicitInput);
                }
            }
            panel.Children.Add(content);
            StackPanel foot = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(18)
            };
            Button cancel = NativeUi.TextButton("取消", "ghost");
            cancel.Width = 112;
            // Cancel only closes the dialog and never calls confirm.
            cancel.Click += delegate { dialog.Close(); };
            foot.Children.Add(cancel);
            Button accept = NativeUi.TextButton(
                L.F("支付 {0}", Money(price)), "primary");
            accept.Width = 136;
            // In the required-input form the pay button starts disabled and is re-enabled from
            // valid as the renewal input changes.
            if (valid != null) {
                accept.IsEnabled = false;
                if (explicitInput != null) {
                    explicitInput.TextChanged += delegate {
                        accept.IsEnabled = valid == null || valid();
                    };
                }
            }
            // Validity is checked again at click time, because the data behind valid can change
            // after the button was enabled. With closeOnConfirm, the dialog is collapsed before
            // payment starts.
            accept.Click += async delegate {
                if (valid != null && !valid()) return;
                if (closeOnConfirm) dialog.Visibility = Visibility.Collapsed;
                await confirm();
            };
            // Enter follows the same rules as the pay button and also respects pending and
            // disposed. Cancellation is ignored here, and other errors go to the status line.
            panel.KeyDown += async delegate(object sender, KeyEventArgs e) {
                if (e.Key != Key.Enter || !accept.IsEnabled || pending ||
                    disposed || (valid != null && !valid())) {
                    return;
                }
                e.Handled = true;
                try {
                    if (closeOnConfirm) dialog.Visibility = Visibility.Collapsed;
                    await confirm();
                } catch (OperationCanceledException) {
                } catch (Exception exception) {
                    status.Text = exception.Message;
                }
            };
            foot.Children.Add(accept);
            DockPanel.SetDock(foot, Dock.Bottom);
            panel.Children.Add(foot);
            // Replacing Content discards whatever dialog was showing before.
            source.Content = panel;
            source.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows the level-bundle purchase dialog for pass id. The dialog previews the level jump,
        /// the price and the unlocked rewards, and it only pays for the exact quote that is on
        /// screen.
        /// </summary>
        private void ShowLevelGiftDialog(string id)
        {
            var source = dialog;
            if (source == null) {
                return;
            }
            // The quote starts from the current pass entry. If passData is null, updateView never
            // replaces it, so these values remain the ones that are shown and paid.
            IDictionary<string, object> fallback = PassById(id);
            int shownLevels;
            decimal shownPrice;
            string shownProduct = CommerceData.Text(fallback, "levelProductId");
            IDictionary<string, object> snapshot = null;
            bool fallbackValid = LevelQuote(fallback, out shownLevels, out shownPrice);
            DockPanel panel = new DockPanel { LastChildFill = true };
            Border top = NativeUi.Panel("surface", 0);
            top.BorderThickness = new Thickness(0, 0, 0, 1);
            DockPanel head = new DockPanel {
                LastChildFill = true,
                Margin = new Thickness(24, 18, 22, 18)
            };
            Label title = new Label {
                Content = L.T("购买等级礼包"),
                Style = StyleResource("cardTitle"),
                Padding = new Thickness(0)
            };
            DockPanel.SetDock(title, Dock.Left);
            head.Children.Add(title);
            Button close = NativeUi.TextButton("×", "close");
            DockPanel.SetDock(close, Dock.Right);
            close.Width = 30;
            close.Height = 30;
            close.ToolTip = L.T("关闭");
            close.Click += delegate { dialog.Close(); };
            head.Children.Add(close);
            top.Child = head;
            DockPanel.SetDock(top, Dock.Top);
            panel.Children.Add(top);

            ScrollViewer scroller =
                NativeUi.PassPanel("passModalBody") as ScrollViewer;
            StackPanel host = scroller == null
                ? null : scroller.Content as StackPanel;
            Border card = host == null || host.Children.Count == 0
                ? null : host.Children[0] as Border;
            StackPanel content = NativeUi.PassPanel("passGiftLevelModal") as StackPanel;
            // The prebuilt pass panels are required. If any is missing, the dialog Content is not
            // replaced and only the status line reports it.
            if (scroller == null || host == null || card == null || content == null) {
                status.Text = L.T("页面尚未准备好，请稍后重试。");
                return;
            }
            // The modal content is placed inside the first card of the prebuilt scroller, which
            // puts it into this dialog.
            card.IsHitTestVisible = true;
            if (card.Child != null) {
                panel.Children.Remove(card.Child);
            }
            card.Child = content;
            panel.Children.Add(scroller);
            StackPanel foot = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(24, 12, 24, 18)
            };
            Button cancel = NativeUi.TextButton("取消", "ghost");
            cancel.Width = 112;
            cancel.Click += delegate { dialog.Close(); };
            foot.Children.Add(cancel);
            Button buy = NativeUi.TextButton(L.T("购买"), "primary");
            buy.Width = 136;
            foot.Children.Add(buy);
            DockPanel.SetDock(foot, Dock.Bottom);
            panel.Children.Add(foot);
            source.Content = panel;
            source.Visibility = Visibility.Visible;

            TextBlock preview = NativeUi.PassText("L", "passGiftCurrentValue");
            TextBlock cost = NativeUi.PassText("L", "passGiftLevelModalCost");
            ListBox rewards = NativeUi.PassPanel("passReward") as ListBox;
            TextBlock empty = NativeUi.PassText("L", "passGiftLevelModalEmpty");
            TextBlock notice = NativeUi.PassText("L", "passGiftLevelModalNotice");

            // Recomputes the quote from the live pass data. It passes only if purchasing is ready,
            // the pass can be bought, and the level count, price and product id all still equal
            // the shown ones with a non-empty product. A refreshed quote therefore blocks payment
            // until the view is rebuilt.
            Func<bool> valid = delegate {
                int ready;
                decimal price;
                IDictionary<string, object> current = PassById(id);
                return PassPurchaseReady() &&
                    LevelQuote(current, out ready, out price) &&
                    CommerceData.Flag(CommerceData.Object(current, "levelPurchase"),
                        "canPurchase") &&
                    shownLevels == ready &&
                    shownPrice == price &&
                    shownProduct == CommerceData.Text(current, "levelProductId") &&
                    shownProduct.Length > 0;
            };
            // Rebuilds the preview only when the passData reference has changed since the last
            // run. Button and notice state are re-evaluated on every call.
            Action updateView = delegate {
                if (!ReferenceEquals(snapshot, passData)) {
                    snapshot = passData;
                    IDictionary<string, object> pass = PassById(id);
                    bool ready = LevelQuote(pass, out shownLevels, out shownPrice);
                    shownProduct = CommerceData.Text(pass, "levelProductId");
                    decimal current = CommerceData.Number(pass, "level");
                    preview.Text = L.F("当前{0}级 → 购买后{1}级",
                        new object[] { current, current + shownLevels });
                    // The price is divided by 100 and formatted with two decimals in the invariant
                    // culture. For example, 1800 becomes "18.00".
                    cost.Text = ready
                        ? L.F("{0}级礼包 · ¥{1}",
                            new object[] { shownLevels, (shownPrice / 100m).ToString("0.00", CultureInfo.InvariantCulture) })
                        : L.T("当前等级礼包不可购买，请刷新查看最新报价。");
                    // Rewards come only from free passes (rmbPrice 0) or purchased passes,
                    // cheapest first, and only for levels above the current one up to the target.
                    // For example, current 12 with 5 levels gives levels 13 to 17.
                    PreviewRow[] items = CommerceData.Rows(passData, "passes")
                        .OfType<IDictionary<string, object>>()
                        .OrderBy(p => CommerceData.Number(p, "rmbPrice"))
                        .Where(p => CommerceData.Number(p, "rmbPrice") == 0 ||
                            CommerceData.Flag(p, "purchased"))
                        .SelectMany(p => CommerceData.Rows(p, "rewards")
                            .OfType<IDictionary<string, object>>())
                        .Where(r => CommerceData.Number(r, "level") > current &&
                            CommerceData.Number(r, "level") <= current + shownLevels)
                        .Select(r => new PreviewRow { Owner = this, Reward = r })
                        .ToArray();
                    rewards.ItemsSource = items;
                    empty.Visibility = items.Length == 0
                        ? Visibility.Visible : Visibility.Collapsed;
                }
                // The buy button and the notice follow valid, so a stale or unavailable quote
                // shows the refresh message.
                buy.IsEnabled = valid();
                notice.Text = L.T(buy.IsEnabled
                    ? "提升所有档位的共享等级；每次最多20级。支付前自然升级时，多余部分按规则补偿代金券，以刷新后的实际结果为准。"
                    : "当前等级礼包不可购买，请刷新查看最新报价。");
            };
            updateView();
            // Validity is checked again before the pass editor is closed. The values paid are the
            // shown product and price that valid just matched.
            buy.Click += async delegate {
                if (!valid()) return;
                ClosePassEditor();
                await Purchase("productId", shownProduct,
                    L.T("通行证等级礼包"), shownPrice);
            };
        }

        /// <summary>
        /// Wraps a purchase action so that the pass overlay is closed before the purchase starts.
        /// </summary>
        private Func<Task> AfterClosingPassOverlay(Func<Task> buy)
        {
            return async delegate {
                ClosePassOverlay();
                await buy();
            };
        }
    }
}

/*
 * Part of a store user control that shows order details, polls payment status, confirms retail
 * orders and redeems vouchers. ShowOrderDetail builds a dialog from an order's response
 * dictionary, draws a QR image for each payment channel while the order is pending and unexpired,
 * and starts a payment clock. The clock's tick handler calls CheckOrders on every third
 * tick until the deadline passes or the dialog is dismissed. The shared pending and checkingOrders
 * flags keep polling, manual queries and redemption from overlapping. passViewEpoch is captured
 * before each await so results are discarded once the view has changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelreRa {
    internal sealed partial class NativeCommerceSurface : UserControl, IDisposable {
        /// <summary>
        /// The epoch is captured before the await, so a view change during the identity read makes
        /// the check fail; the session key that was read must also match the current account.
        /// </summary>
        async Task<bool> OrderOwnerCurrent() {
            int view = passViewEpoch;
            LauncherSteamAccount identity = await session.ReadCommerceIdentityAsync();
            return !disposed && IsVisible && view == passViewEpoch && identity.SessionKey == session.Account.SessionKey;
        }

        async Task ShowOrderDetail(SessionOrder order) {
            // Ownership and membership in the recent orders are checked again, so a stale click
            // after an account switch opens nothing.
            if (!await OrderOwnerCurrent() || !RecentOrders().Contains(order)) return;
            StackPanel content = new StackPanel();
            DockPanel actions = new DockPanel();
            Button close = DismissPass("关闭", false);
            DockPanel.SetDock(close, Dock.Right);
            actions.Children.Add(close);
            content.Children.Add(Text(order.Created.ToLocalTime().ToString("g") + " · " + OrderStateLabel(order), 14d));
            IDictionary<string, object> response = order.Response;
            // A negative amount counts as absent: it triggers the total fallbacks below and its
            // row is not shown.
            decimal remaining = OrderCents(response, "remainingAmountCents");
            decimal voucher = OrderCents(response, "voucherUsedAmountCents");
            decimal total = OrderCents(response, "originalAmountCents");
            if (total < 0m) total = OrderCents(response, "priceCents");
            // If neither the original amount nor the price is present, remaining 1500 plus voucher
            // 500 gives a total of 2000.
            if (total < 0m && remaining >= 0m && voucher >= 0m) total = remaining + voucher;
            KeyValuePair<string, decimal>[] rows = {
                new KeyValuePair<string, decimal>("订单总额", total),
                new KeyValuePair<string, decimal>("代金券抵扣", voucher),
                new KeyValuePair<string, decimal>("剩余应付", remaining)};
            foreach (KeyValuePair<string, decimal> row in rows)
                if (row.Value >= 0m) content.Children.Add(Text(L.T(row.Key) + "  " + OrderMoney(row.Value), 16d));
            WrapPanel pictures = new WrapPanel();
            if (order.IsPending && DateTime.UtcNow < order.Expires) {
                foreach (string channel in new[] { "wechat", "alipay" }) {
                    IDictionary<string, object> payment = CommerceData.Object(PaymentChannels(response), channel);
                    string id = CommerceData.Text(payment, "orderId");
                    string qrCode = CommerceData.Text(payment, "qrCode");
                    // A channel is skipped if it has no QR code or if its orderId is not one of
                    // this order's ids, so no image is shown for a foreign id.
                    if (qrCode.Length == 0 || !order.Ids.Contains(id)) continue;
                    StackPanel panel = new StackPanel { Margin = new Thickness(0d, 10d, 12d, 0d)};
                    panel.Children.Add(Text(L.T(channel == "wechat" ? "微信支付" : "支付宝"), 14d));
                    Image image = new Image { Width = 200d, Height = 200d, Stretch = Stretch.Uniform};
                    RetailOrder retail = order as RetailOrder;
                    // For gift retail orders the image is decoded from the qrCode text itself; for
                    // other orders it is loaded from the client by channel and id.
                    if (retail != null && retail.Gift) image.Source = DecodeGiftImage(qrCode);
                    else LoadPassImage(image, client.OrderImage(channel, id));
                    panel.Children.Add(image);
                    pictures.Children.Add(panel);
                }
            }
            content.Children.Add(pictures);
            if (order.IsPending && order.Ids.Length > 0) {
                Button query = Action("查询支付状态", () => CheckOrders(order.Ids), true, false);
                query.HorizontalAlignment = HorizontalAlignment.Right;
                DockPanel.SetDock(query, Dock.Right);
                actions.Children.Insert(0, query);
                // The predicate disables the query button while checkingOrders or pending is set.
                TrackPassAction(query, () => query.IsEnabled = !checkingOrders && !pending);
                actions.Children.Add(PassStatus());
            }
            ShowPassEditor("pass-order-detail", DesktopOverlay.Dialog(order.Title ?? L.T("订单详情"), content, actions, 580d));
            passDialogFocus = orderHistory;
            FocusCommerce(close);
            // The clock runs only for pending orders that have ids and whose expiry is still
            // ahead.
            if (order.IsPending && order.Ids.Length > 0 && DateTime.UtcNow < order.Expires)
                StartPaymentClock(pictures, order.Ids, order.Expires);
        }

        async Task RefreshAfterVoucherUse() {
            await RefreshStoreAccount();
        }

        async void ConfirmRetailOrder(RetailOrder order, int view) {
            try {
                PassOrderResult result = await retailOrders.ConfirmCoverage(passOrderClient, order, receipts);
                string state = result.State;
                string message = result.Message;
                if (disposed) return;
                // Any state other than "PADDING" drops the order's ids from orderIds, even if the
                // view has since changed.
                if (state != "PADDING")
                    foreach (string id in order.Ids) orderIds.Remove(id);
                // If the view has moved on, the UI update is deferred through refreshOnVisible.
                if (!IsVisible || view != passViewEpoch) { refreshOnVisible = true; return; }
                // A settled order closes the overlay and reloads the current tab; a "PADDING"
                // order only refreshes the account.
                if (state != "PADDING") {
                    StopPaymentClock();
                    ClosePassOverlay();
                    await Load(tab);
                } else {
                    await RefreshStoreAccount();
                }
                // Checked again after the awaits above, and a server message takes priority over
                // the local fallback text.
                if (!disposed && IsVisible && view == passViewEpoch)
                    status.Text = message.Length > 0 ? message : L.T(state == "CLOSED" ? "订单已关闭，请重新下单" :
                        state == "PADDING" ? "暂未确认订单到账，请稍后重试" : "订单已完成");
            } catch (OperationCanceledException) {
            } catch (Exception ex) {
                if (!disposed && view == passViewEpoch) status.Text = ex.Message;
            }
        }

        async Task RedeemVoucher() {
            // Returns while another request is pending, so a double submit sends only one request.
            if (pending || disposed || voucherInput == null) return;
            string code = voucherInput.Text.Trim();
            if (code.Length == 0) return;
            pending = true;
            body.IsEnabled = false;
            // Called with nulls after pending changes, here and in finally, so the voucher
            // controls follow the new state.
            StoreVoucherChanged(null, null);
            try {
                IDictionary<string, object> response = await passOrderClient.Post("/voucher/redeem",
                    new Dictionary<string, object> { { "code", code } });
                QueueStoreRewards(response);
                if (disposed) return;
                // The box is cleared only if the user has not typed a different code in the
                // meantime.
                if (voucherInput.Text.Trim() == code) voucherInput.Clear();
                string message = CommerceData.Text(response, "message");
                await RefreshStoreAccount();
                if (!disposed) status.Text = message.Length > 0 ? message : L.T("兑换成功");
            } finally {
                pending = false;
                if (!disposed) {
                    body.IsEnabled = !loading;
                    StoreVoucherChanged(null, null);
                }
            }
        }
    }
}

/*
 * Drives the store's purchase flows: resuming or confirming a tab offer and claiming the
 * first-purchase gift. The flows share the pending and disposed flags, the current tab and
 * season, the cached passData, and passViewEpoch. Before paying, every path checks again that the
 * state the player saw is still current, so a purchase is dropped if the tab or season changed in
 * the meantime.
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
        private async Task ResumeOrConfirmOffer(string field, string id, string title,
                                                decimal price)
        {
            // The tab and season are copied now so the confirm callback can compare them with the
            // live values after the dialog has been open for a while.
            string selectedTab = tab;
            string selectedSeason = season;
            // Pass offers are keyed per season and other tabs are keyed by tab. For example, tab
            // "pass", season "s1" and id "x" give "pass:s1:x", while tab "gold" and id "x" give
            // "gold:x".
            string offerKey = selectedTab == "pass"
                ? "pass:" + season + ":" + id
                : selectedTab + ":" + id;
            // If an existing order for this key was resumed, no second confirmation is shown.
            if (await ResumePendingOrder(offerKey)) return;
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
            // The check order matters: ResumePendingOrder is only awaited after every cheap guard
            // has passed. A resumed pending order ends the claim here.
            if (pending || disposed || !IsVisible || tab != "shop" ||
                !firstGiftFresh || await ResumePendingOrder("shop:firstGift")) {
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
                IDictionary<string, object> order = await passOrderClient.Post(
                    "/first-purchase-gift/claim", null);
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

/*
 * Drives the commerce panel's order and pass bookkeeping from timers and button events. An order
 * check first settles the order's state. It then reads the balance to decide whether a currency
 * receipt can be queued, and finally completes a TaskCompletionSource that the caller awaits. The
 * pass tick acts once per season boundary, refreshes the views, and then either reloads pass data
 * or polls payment orders every five seconds until a deadline. Op wraps user actions so they skip
 * while the surface is busy and report their failures in the status text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfClipboard = System.Windows.Clipboard;
using WpfControl = System.Windows.Controls.Control;
using WpfUserControl = System.Windows.Controls.UserControl;
using WpfGrid = System.Windows.Controls.Grid;
using WpfImage = System.Windows.Controls.Image;
using WpfMessageBox = System.Windows.MessageBox;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPanel = System.Windows.Controls.StackPanel;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfText = System.Windows.Controls.TextBox;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfFormatException = System.Windows.Markup.XamlParseException;

namespace SelreRa
{
    internal sealed partial class NativeCommerceSurface : WpfUserControl, IDisposable
    {
        private sealed partial class RetailOrderBook
        {
            internal async void CheckAsync(NativeCommerceClient client, RetailOrder order, ReceiptBook receipts, TaskCompletionSource<PassOrderResult> completion, bool covered, PassOrderResult known)
            {
                try
                {
                    // A supplied known result wins. Otherwise covered orders use one combined
                    // status query, and uncovered ones start as CLOSED and are refined by the
                    // per-id loop below.
                    PassOrderResult result = known ?? (covered ? await CoveredStatus(client, order.Ids) : new PassOrderResult { State = "CLOSED" });
                    if (known == null && !covered)
                    {
                        // Stops at the first id reporting SUCCESS. An earlier PADDING only raises
                        // the state, so CLOSED remains only when no id was pending or successful.
                        foreach (string id in order.Ids)
                        {
                            Dictionary<string, object> status = new Dictionary<string, object>();
                            status.Add("orderId", id);
                            PassOrderResult next = Status(await client.Post("/orders/status", status));
                            if (next.State == "SUCCESS")
                            {
                                result = next;
                                break;
                            }
                            if (next.State == "PADDING") result.State = next.State;
                        }
                    }
                    if (order.Covered || result.State == "SUCCESS" && order.Expected > 0)
                    {
                        IDictionary<string, object> info = await client.Post("/info", null);
                        decimal? balance = Balance(info);
                        if (balance.HasValue) LastBalance = balance;
                        // The balance must reach Baseline plus Expected before anything is
                        // credited. With baseline 100 and expected 50, a balance of 140 leaves the
                        // order PADDING with an empty message, and a missing balance does the
                        // same.
                        if (order.Expected > 0 && order.Baseline.HasValue && (!balance.HasValue || balance.Value < order.Baseline.Value + order.Expected)) { result.State = "PADDING"; result.Message = ""; }
                        else if (!order.CreditReceiptIssued)
                        {
                            // Orders with an expected amount credit exactly Expected, so a balance
                            // of 160 still yields 50. Covered orders without explicit rewards
                            // credit the observed growth: baseline 100 and balance 130 give 30,
                            // and a drop gives 0, which queues nothing.
                            decimal delta = order.Expected > 0 && order.Baseline.HasValue ? order.Expected : order.Covered && !order.ExplicitRewards && order.Baseline.HasValue && balance.HasValue ? Math.Max(0, balance.Value - order.Baseline.Value) : 0;
                            if (delta > 0)
                            {
                                // The flag is set together with the enqueue, so a later check of
                                // the same order skips this branch and never issues a second
                                // receipt.
                                order.CreditReceiptIssued = true;
                                receipts.Queue.Enqueue(new Grant[] { new Grant { Name = L.T("贝币"), Quantity = delta, Art = "gold" } });
                            }
                        }
                    }
                    else if (order.Expected == 0 && (!order.Gift || result.State == "SUCCESS"))
                    {
                        try
                        {
                            // Only refreshes LastBalance; a commerce failure here is ignored so
                            // the order still completes with its status result.
                            decimal? balance = Balance(await client.Post("/info", null));
                            if (balance.HasValue) LastBalance = balance;
                        }
                        catch (NativeCommerceException) { }
                    }
                    order.State = result.State;
                    if (receipts.Changed != null) receipts.Changed();
                    // The order is removed here and again in finally, so it leaves checks even
                    // when a post throws and the completion receives the exception.
                    checks.Remove(order);
                    completion.SetResult(result);
                }
                catch (Exception ex) { completion.SetException(ex); }
                finally { checks.Remove(order); }
            }
        }
        private async Task PassTick()
        {
            if (disposed || !IsVisible || tab != "pass") return;
            // The key identifies one season, phase and deadline, so the boundary block runs once
            // per deadline instead of on every tick past it.
            String key = CommerceData.Text(passData, "season") + ":" + CommerceData.Text(passData, "phase") + ":" + PassDeadline().Ticks;
            if (passData != null && DateTime.UtcNow >= PassDeadline() && boundaryKey != key)
            {
                boundaryKey = key; passFresh = false; refreshOnVisible = true; ClosePassPayment();
                if ((String)dialog.Tag == "pass-level") ClosePassEditor();
            }
            UpdatePassActions(); UpdatePassDialog();
            // View updates above run on every tick. Network work waits while a request, a load or
            // an order check is in progress.
            if (pending || loading || checkingOrders) return;
            if (refreshOnVisible)
            {
                refreshOnVisible = false;
                await Load("pass");
            }
            else if (passPaymentIds != null)
            {
                // Polling ends at passPaymentDeadline. Before that, passPaymentNext moves five
                // seconds ahead before CheckOrders is awaited, so checks are spaced from their
                // start.
                if (DateTime.UtcNow >= passPaymentDeadline) { ClosePassPayment(); status.Text = L.T("支付查询已停止，请刷新资产核对最终结果。"); }
                else if (DateTime.UtcNow >= passPaymentNext) { passPaymentNext = DateTime.UtcNow.AddSeconds(5); await CheckOrders(passPaymentIds); }
            }
        }
        private async void RunPassTick()
        {
            // Catches everything so no exception escapes the async void method. Cancellation stays
            // silent, and other errors reach status only while the surface is not disposed.
            try { await PassTick(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!disposed) status.Text = ex.Message; }
        }
        /// <summary>
        /// Binds an action to the surface so Run can serve as a routed event handler. AllowBusy
        /// lets the action run while a request or order check is pending.
        /// </summary>
        private sealed class Op { public NativeCommerceSurface Self; public Func<Task> Execute; public Boolean AllowBusy;
            public async void Run(object sender, System.Windows.RoutedEventArgs e)
            {
                if (Self.disposed || !AllowBusy && (Self.pending || Self.checkingOrders)) return;
                try { await Execute(); }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    if (Self.disposed) return;
                    Self.status.Text = ex.Message;
                    NativeCommerceException commerce = ex as NativeCommerceException;
                    // An OutcomeUnknown failure disables the whole body, blocking further actions
                    // there.
                    if (commerce != null && commerce.OutcomeUnknown) Self.body.IsEnabled = false;
                    Log.Error("commerce", "operation_failed", "Commerce action stopped.", ex);
                }
            }
        }
        private async void PenaltyTick()
        {
            if (disposed || !IsVisible || tab != "shop") { penaltyClock.Stop(); return; }
            UpdateDailyPenalty();
            // Once the daily penalty has lifted, the clock stops and the store account is
            // refreshed once.
            if (!DailyPenalized()) { penaltyClock.Stop(); await RefreshStoreAccount(); }
        }
    }
}

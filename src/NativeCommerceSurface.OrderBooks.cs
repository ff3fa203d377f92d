/*
 * Creates store purchase orders, keeps them per signed-in owner, and polls their payment status
 * under a ten-second wall-clock limit. The result is SUCCESS, CLOSED or "PADDING", which is the
 * pending state. PassOrderBook records a new order and may poll it right away, or hand later
 * queries to a background check that reports through a TaskCompletionSource. RetailOrderBook
 * prunes orders older than a day and keeps at most one running check per order in its checks map.
 * Concurrent calls for the same order share that check's task.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
namespace SelreRa {
    internal sealed partial class NativeCommerceSurface : System.Windows.Controls.UserControl, System.IDisposable {
        private sealed partial class PassOrderBook {
            /// <summary>
            /// The creating flag rejects a second Create while one is still in flight, and the
            /// finally block clears it even when the post or the polling throws. When the response
            /// offers a "wechat" or "alipay" channel, the result returns at once as "PADDING",
            /// leaving later polling to Query.
            /// </summary>
            internal async Task<PassOrderResult> Create(NativeCommerceClient client, string owner, object product, PassOrderView selection) {
                if (creating) throw new InvalidOperationException(L.T("正在创建订单…"));
                creating = true;
                try {
                    var response = await client.Post("/orders", new Dictionary<string, object> { { "productId", product } });
                    Record(owner, response, selection);
                    var result = new PassOrderResult { Response = response, State = "PADDING" };
                    var channels = PaymentChannels(response);
                    if (new[] { "wechat", "alipay" }.Any(channels.ContainsKey)) return result;
                    // Polls the last order Read lists for the owner, in at most 10 rounds that all
                    // fit inside 10000 ms.
                    var order = Read(owner).Last();
                    var elapsed = Stopwatch.StartNew();
                    var closed = new HashSet<string>(StringComparer.Ordinal);
                    for (var round = 0; round < 10 && elapsed.ElapsedMilliseconds < 10000; round++) {
                        foreach (var id in order.Ids) {
                            // An id already seen CLOSED is skipped. Once the deadline has passed,
                            // the remaining ids are skipped too, so the round ends without more
                            // remote calls.
                            if (closed.Contains(id) || elapsed.ElapsedMilliseconds >= 10000) continue;
                            try {
                                // Each remote status observation is bounded by the
                                // remaining wallclock deadline.
                                var remaining = (int)Math.Max(1, Math.Min(2000, 10000 - elapsed.ElapsedMilliseconds));
                                var statusResponse = await client.OrderStatus(id, remaining);
                                var status = CommerceData.Text(statusResponse, "status");
                                // The first SUCCESS on any id wins, and its message and state are
                                // copied to both the result and the stored order.
                                if (status == "SUCCESS") { result.State = status; result.Message = CommerceData.Text(statusResponse, "message"); order.State = result.State; return result; }
                                if (status == "CLOSED") closed.Add(id);
                            } catch (NativeCommerceException) { }
                        }
                        // CLOSED is reported only when every id of the order has closed. Otherwise
                        // the loop sleeps for the rest of the second or the time left, whichever
                        // is shorter.
                        if (closed.Count == order.Ids.Length) { result.State = "CLOSED"; order.State = result.State; return result; }
                        var remainingTime = (int)(10000 - elapsed.ElapsedMilliseconds);
                        if (remainingTime > 0) await Task.Delay(Math.Min(1000, remainingTime));
                    }
                    // Running out of rounds or time leaves the state as "PADDING".
                    return result;
                } finally { creating = false; }
            }
            /// <summary>
            /// The ids must all belong to one owned order. Any requested id can locate the order,
            /// but if even one id is not part of it, the call throws.
            /// </summary>
            internal Task<PassOrderResult> Query(NativeCommerceClient client, string owner, string[] ids, NativeCommerceSurface.PassOrderResult known = null) {
                var requested = new HashSet<string>(ids);
                var order = this.Read(owner).FirstOrDefault(item => item.Ids.Any(requested.Contains));
                if (order == null || ids.Any(id => !order.Ids.Contains(id))) throw new InvalidOperationException("Unknown payment order");
                return this.Begin(client, order, known);
            }
            /// <summary>
            /// Starts as CLOSED. Any "PADDING" id turns the result pending, and the first SUCCESS
            /// stops the loop. A status outside the three known values fails the whole check
            /// through the completion source. Because the order leaves checks in finally, on
            /// success or failure, a later query can start a fresh check.
            /// </summary>
            private async void Complete(NativeCommerceClient client, OwnedPassOrder order, TaskCompletionSource<PassOrderResult> completion, NativeCommerceSurface.PassOrderResult known) {
                try {
                    var result = new PassOrderResult { State = "CLOSED" };
                    foreach (var id in order.Ids) {
                        var response = await client.Post("/orders/status", new Dictionary<string, object> { { "orderId", id } });
                        var state = CommerceData.Text(response, "status");
                        if (state != "SUCCESS" && state != "CLOSED" && state != "PADDING") throw new NativeCommerceException(L.T("服务端返回的数据格式无效。"), 200, false);
                        if (state == "SUCCESS") {
                            result.State = state;
                            result.Message = CommerceData.Text(response, "message");
                            break;
                        }
                        if (state == "PADDING") result.State = state;
                    }
                    order.State = result.State;
                    completion.SetResult(result);
                } catch (Exception error) { completion.SetException(error); }
                finally { this.checks.Remove(order); }
            }
        }
        private sealed class MonthlyMember {
            public string Type;
            public string Source;
            public string Expiry;
            public DateTime? Until;
            public bool Blocked;
        }
        private sealed class MonthlyView {
            public MonthlyMember Confirmed;
            public MonthlyMember Normal;
            public MonthlyMember Trial;
            public bool Unknown;
            public bool Blocked;
        }
        private sealed class RetailSelection {
            public string Name;
        }
        private sealed class ReceiptBook {
            /// <summary>
            /// Queue holds pending batches of Grant arrays. Active is the batch currently in use.
            /// </summary>
            public readonly Queue<Grant[]> Queue = new Queue<Grant[]>();
            public Grant[] Active;
            public Action Changed;
            public bool PassMutating;
            public int PassRevision;
        }
        private sealed class RetailOrder : SessionOrder {
            public decimal? Baseline;
            public decimal Expected;
            public bool Covered;
            public bool ExplicitRewards;
            public bool Gift;
            public bool CreditReceiptIssued;
        }
        private sealed partial class RetailOrderBook {
            /// <summary>
            /// Orders of every owner share this list, which Record caps at 16 entries.
            /// </summary>
            private readonly List<RetailOrder> orders = new List<RetailOrder>();
            /// <summary>
            /// Maps each order to its running status check, so repeated queries get the same task
            /// instead of starting new polls.
            /// </summary>
            private readonly Dictionary<RetailOrder, Task<PassOrderResult>> checks = new Dictionary<RetailOrder, Task<PassOrderResult>>();
            public bool Creating;
            public decimal? LastBalance;
            public bool Checking { get { return checks.Count > 0; } }
            public RetailOrder[] Recent(string owner) {
                // Drops orders created a day or more ago for every owner, not only the requested
                // one, before it filters by owner.
                orders.RemoveAll(order => DateTime.UtcNow - order.Created >= TimeSpan.FromDays(1));
                return orders.Where(order => order.Owner == owner).ToArray();
            }
            public RetailOrder[] Read(string owner) {
                return Recent(owner).Where(order => order.IsPending).ToArray();
            }
            public RetailOrder Record(string owner, System.Collections.Generic.IDictionary<string, object> response, decimal? baseline, bool recharge, bool gift = false) {
                // A gift response carries one order per payment type, and their orderId values
                // become the ids, wechat first and then alipay.
                var ids = gift ? new[] { "wechat", "alipay" }.Select(type => CommerceData.Text(CommerceData.Object(CommerceData.Object(response, "orders"), type), "orderId")).ToArray() : PaymentOrderIds(response);
                // Called only so that it prunes expired orders before the lookup; the value it
                // returns is not used.
                Read(owner);
                // A pending order of the same owner with the same ids in the same sequence is
                // returned unchanged, so recording the same response twice does not create a
                // duplicate.
                var existingById = ids.Length == 0 ? null : orders.FirstOrDefault(order => order.IsPending && order.Owner == owner && order.Ids.SequenceEqual(ids));
                if (existingById != null) {
                    return existingById;
                }
                // At 16 or more entries, the first order that is no longer pending is removed.
                // When all of them are pending, nothing is removed.
                if (orders.Count >= 16) orders.Remove(orders.FirstOrDefault(order => !order.IsPending));
                var recharged = CommerceData.Number(CommerceData.Object(response, "recharge"), "shellCoinNumber");
                // Expected counts only whole coins, and only for a recharge whose response has a
                // payment QR code; a shellCoinNumber of 12.7 gives 12. Covered is true when there
                // is no QR code, or when remainingAmountCents comes to zero.
                var order = new RetailOrder { Owner = owner, Response = response, Expires = DateTime.UtcNow.AddMinutes(5), Ids = ids, Baseline = baseline, Expected = recharge && HasPaymentQr(response) && recharged > 0 ? decimal.Floor(recharged) : 0, Covered = !HasPaymentQr(response) || RetailCents(Raw(response, "remainingAmountCents")) == 0, ExplicitRewards = StoreGrants(response).Length > 0, Gift = gift, Created = DateTime.UtcNow };
                orders.Add(order);
                return order;
            }
            public Task<PassOrderResult> Query(NativeCommerceClient client, string owner, string[] ids, ReceiptBook receipts, NativeCommerceSurface.PassOrderResult known = null) {
                // Finds the order by the first requested id, then requires every requested id to
                // belong to it.
                var order = Read(owner).FirstOrDefault(item => item.Ids.Contains(ids.FirstOrDefault()));
                if (order == null || ids.Any(id => !order.Ids.Contains(id))) throw new InvalidOperationException("Unknown payment order");
                Task<PassOrderResult> existing;
                if (checks.TryGetValue(order, out existing)) return existing;
                return Begin(client, order, receipts, false, known);
            }
            public Task<PassOrderResult> ConfirmCoverage(NativeCommerceClient client, RetailOrder order, ReceiptBook receipts) {
                return Begin(client, order, receipts, true, null);
            }
            /// <summary>
            /// The task is placed in checks before Complete runs, so a call made while the check is
            /// still running gets this same task back.
            /// </summary>
            private Task<PassOrderResult> Begin(NativeCommerceClient client, RetailOrder order, ReceiptBook receipts, bool covered, NativeCommerceSurface.PassOrderResult known) {
                Task<PassOrderResult> existing;
                if (checks.TryGetValue(order, out existing)) return existing;
                var completion = new TaskCompletionSource<PassOrderResult>();
                checks.Add(order, completion.Task);
                CheckAsync(client, order, receipts, completion, covered, known);
                return completion.Task;
            }
            private static PassOrderResult Status(IDictionary<string, object> response) {
                var data = CommerceData.Object(response, "data") ?? response;
                // Reads the status from the "data" object when one is present, else from the
                // response itself, and upper-cases it, so "success" becomes "SUCCESS".
                var state = CommerceData.Text(data, "status").ToUpperInvariant();
                if (state != "SUCCESS" && state != "PADDING" && state != "CLOSED") throw new NativeCommerceException(L.T("服务端返回的数据格式无效。"), 200, false);
                return new PassOrderResult { State = state, Message = CommerceData.Text(data, "message") };
            }
            private async static Task<PassOrderResult> CoveredStatus(NativeCommerceClient client, string[] ids) {
                // With no ids there is nothing left to pay, so the order counts as SUCCESS at
                // once.
                if (ids.Length == 0) return new PassOrderResult { State = "SUCCESS", Message = "" };
                var elapsed = Stopwatch.StartNew();
                var closed = new HashSet<string>(StringComparer.Ordinal);
                for (var round = 0; round < 10 && elapsed.ElapsedMilliseconds < 10000; round++) {
                    foreach (var id in ids) {
                        if (closed.Contains(id) || elapsed.ElapsedMilliseconds >= 10000) continue;
                        try {
                            var remaining = (int)Math.Max(1, Math.Min(2000, 10000 - elapsed.ElapsedMilliseconds));
                            // A format error thrown by Status is a NativeCommerceException, so the
                            // catch below absorbs it like a failed call, and the id is retried in
                            // the next round.
                            var status = Status(await client.OrderStatus(id, remaining));
                            if (status.State == "SUCCESS") return status;
                            if (status.State == "CLOSED") closed.Add(id);
                        }
                        catch (NativeCommerceException) { }
                    }
                    if (closed.Count == ids.Length) return new PassOrderResult { State = "CLOSED", Message = "" };
                    var remainingTime = (int)(10000 - elapsed.ElapsedMilliseconds);
                    if (remainingTime > 0) await Task.Delay(Math.Min(1000, remainingTime));
                }
                // The deadline or the round limit ran out without a final state, so the order is
                // reported as still pending.
                return new PassOrderResult { State = "PADDING", Message = "" };
            }
        }
    }
}

/*
 * Runs the coupon redemption and related pass views inside the commerce control. SubmitCoupon
 * posts the request and then either shows a rejection dialog, whose acknowledgment removes the stored
 * record, or verifies the echoed fields, marks the record settled and saves it again. Daily tasks
 * load under a generation counter that drops stale replies, and order history and pending-order
 * resumption both read RecentOrders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SelreRa
{
    internal sealed partial class NativeCommerceSurface : UserControl, IDisposable
    {
        private async Task SubmitCoupon(IDictionary<string, object> record)
        {
            // Returns silently while another submit or load runs or after disposal, and the stored
            // record is left untouched.
            if (pending || loading || disposed)
            {
                return;
            }
            // pending is set and body disabled before the await, so UpdatePassActions draws the
            // busy state; the finally block restores both.
            pending = true;
            passFresh = false;
            body.IsEnabled = false;
            UpdatePassActions();
            try
            {
                IDictionary<string, object> result = null;
                NativeCommerceException rejected = null;
                try
                {
                    // Only season, quantity and requestId are sent, while steam stays in the local
                    // record.
                    Dictionary<string, object> request = new Dictionary<string, object>();
                    request.Add("season", CommerceData.Text(record, "season"));
                    request.Add("quantity", CommerceData.Number(record, "quantity"));
                    request.Add("requestId", CommerceData.Text(record, "requestId"));
                    result = await client.Post("/battle-pass/level-coupons/use", request);
                }
                catch (NativeCommerceException error)
                {
                    // Only 400, 409 or 422 with a known outcome counts as a definite rejection.
                    // For example, 409 leads to the dialog, while 500 or an unknown outcome is
                    // rethrown and leaves the stored record in place.
                    if (error.OutcomeUnknown || error.Status != 400 && error.Status != 409 && error.Status != 422)
                    {
                        throw;
                    }
                    rejected = error;
                }
                if (rejected != null)
                {
                    // Acknowledging the dialog runs AcknowledgeCoupon, which removes the matching
                    // stored record and reloads.
                    ShowDialog(L.T("升级券请求未生效"), Text(rejected.Message, 16.0), () => AcknowledgeCoupon(record), "确认", true, null);
                    return;
                }
                // Any mismatch in requestId, season or quantity is thrown as an unconfirmed
                // result, so the record is never marked settled on a reply that does not match.
                if (CommerceData.Text(result, "requestId") != CommerceData.Text(record, "requestId") || CommerceData.Text(result, "season") != CommerceData.Text(record, "season") || CommerceData.Number(result, "quantity") != CommerceData.Number(record, "quantity"))
                {
                    throw new NativeCommerceException(L.T("升级券请求结果尚未确认，请保留当前请求后重试。"), 200, true);
                }
                // The settled record, with the granted and coupon level counts, is saved again
                // before the reload and receipt.
                record["settled"] = true;
                record["grantedLevels"] = CommerceData.Number(result, "grantedLevels");
                record["couponLevels"] = CommerceData.Number(result, "couponLevels");
                SaveCoupon(record);
                await Load(tab);
                CouponReceipt(record);
            }
            finally
            {
                pending = false;
                // body is re-enabled only if no load is still running.
                body.IsEnabled = !loading;
                UpdatePassActions();
            }
        }

        private async Task AcknowledgeCoupon(IDictionary<string, object> record)
        {
            IDictionary<string, object> saved = ReadCoupon();
            // The file is deleted only when it holds this request's id, so an older dialog cannot
            // remove a newer saved request.
            if (saved != null && CommerceData.Text(saved, "requestId") == CommerceData.Text(record, "requestId"))
            {
                File.Delete(CouponPath);
            }
            await Load(tab);
        }

        private async void ReloadPassTasks()
        {
            await LoadPassTasks();
        }

        private async Task ShowPassTasks()
        {
            passSection = "tasks";
            DrawPass();
            await LoadPassTasks();
        }

        private async Task LoadPassTasks()
        {
            if (disposed || passSection != "tasks" || !PassPurchaseReady())
            {
                return;
            }
            // A read already running for the same season and generation is joined instead of
            // duplicated. Its errors are swallowed here because the caller that started it handles
            // them.
            if (taskRead != null && !taskRead.IsCompleted && taskSeason == season && taskReadGeneration == taskGeneration)
            {
                try
                {
                    await taskRead;
                }
                catch (Exception)
                {
                }
                return;
            }
            // Each new read increments taskGeneration. A reply whose generation, season, tab or
            // section no longer matches is discarded.
            int readGeneration = ++taskGeneration;
            taskReadGeneration = readGeneration;
            string requestSeason = season;
            taskSeason = requestSeason;
            Task<IDictionary<string, object>> read = client.Post("/battle-pass/daily-tasks", null);
            taskRead = read;
            DrawPassTasks(false);
            try
            {
                try
                {
                    IDictionary<string, object> data = await read;
                    if (disposed || readGeneration != taskGeneration || season != requestSeason || tab != "pass" || passSection != "tasks")
                    {
                        return;
                    }
                    ValidateTasks(data);
                    taskData = data;
                    DrawPassTasks(false);
                }
                catch (Exception)
                {
                    // The failure state is drawn only if this is still the current request for the
                    // same season.
                    if (!disposed && readGeneration == taskGeneration && season == requestSeason)
                    {
                        DrawPassTasks(true);
                    }
                }
            }
            finally
            {
                // Only the current generation clears taskRead and redraws, so a late older read
                // cannot clear a newer read in flight.
                if (!disposed && readGeneration == taskGeneration)
                {
                    taskRead = null;
                    DrawPassTasks(taskFailed);
                }
            }
        }

        private async Task<bool> ResumePendingOrder(string offer)
        {
            // A pending order for the same offer is reopened and true is returned. Otherwise, with
            // 16 or more pending orders, a new order is refused by throwing; false lets the caller
            // proceed.
            SessionOrder[] orders = RecentOrders().ToArray();
            SessionOrder existing = orders.FirstOrDefault(row => row.IsPending && row.Offer == offer);
            if (existing != null)
            {
                await ShowOrderDetail(existing);
                return true;
            }
            if (orders.Count(row => row.IsPending) >= 16)
            {
                throw new InvalidOperationException(L.T("请先核对已有订单。"));
            }
            return false;
        }

        private async Task ShowOrderHistory()
        {
            // Nothing is drawn unless OrderOwnerCurrent returns true.
            if (!await OrderOwnerCurrent())
            {
                return;
            }
            StackPanel list = new StackPanel();
            Button close = DismissPass("关闭", false);
            close.HorizontalAlignment = HorizontalAlignment.Right;
            foreach (SessionOrder order in RecentOrders())
            {
                DockPanel row = new DockPanel
                {
                    Margin = new Thickness(0.0, 12.0, 0.0, 0.0)
                };
                // Since C# 5 each foreach iteration has its own order variable, so each button
                // opens its own row's order.
                Button detail = Action("订单详情", () => ShowOrderDetail(order), false, false);
                DockPanel.SetDock(detail, Dock.Right);
                row.Children.Add(detail);
                StackPanel summary = new StackPanel();
                summary.Children.Add(Text(order.Title ?? L.T("订单详情"), 16.0));
                // The creation time is converted to local time and formatted with the current
                // culture's short date and time pattern.
                summary.Children.Add(Text(order.Created.ToLocalTime().ToString("g") + " · " + OrderStateLabel(order), 13.0));
                row.Children.Add(summary);
                list.Children.Add(row);
            }
            ShowPassEditor("pass-orders", DesktopOverlay.Dialog(L.T("订单记录"), list, close, 580.0));
            passDialogFocus = orderHistory;
            FocusCommerce(close);
        }
    }
}

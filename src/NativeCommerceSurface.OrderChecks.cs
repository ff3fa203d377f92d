/*
 * Fetches payment QR images under a ten-second timeout and a 1 MiB cap, checks order status for
 * battle-pass, retail and plain orders, and posts battle-pass claims and bonus redemptions. Order
 * checks and posts share the guard flags checkingOrders, pending, loading and disposed, plus the
 * passViewEpoch counter. Each captures the epoch before awaiting; if the view was disposed, hidden
 * or changed meanwhile, it sets refreshOnVisible instead of reloading. After a finished action it
 * calls Load(tab) and chooses the status or receipt text by whether that reload succeeded. Finally
 * blocks always clear the busy flag and call UpdatePassActions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using SysIO = System.IO;
using SysPath = System.IO.Path;
using WpfPath = System.Windows.Shapes.Path;

namespace SelreRa {
    internal sealed partial class NativeCommerceSurface : UserControl, IDisposable {
        /// <summary>
        /// URLs that client.IsOrderImage rejects throw at once. The request uses no proxy and no
        /// redirects. Its 10000 ms timeout is linked to the control lifetime, and the token
        /// registration aborts the request because the Begin/End response call takes no token. The
        /// read loop throws once the total would pass 1048576 bytes, for example 1048000 buffered
        /// plus an 8192-byte read. OnLoad caching decodes while the memory stream is still open,
        /// and Freeze lets the bitmap leave the pool thread.
        /// </summary>
        async Task<BitmapSource> LoadPassImageAsync(Uri uri) { if (!client.IsOrderImage(uri)) throw new InvalidDataException("Invalid payment image URL"); var request=(HttpWebRequest)WebRequest.Create(uri); request.Proxy=null; request.AllowAutoRedirect=false; using (var timeout=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) { timeout.CancelAfter(10000); using (timeout.Token.Register(request.Abort)) using (var response=await Task.Factory.FromAsync(request.BeginGetResponse,request.EndGetResponse,null)) using (var source=response.GetResponseStream()) using (var memory=new SysIO.MemoryStream()) { var buffer=new byte[8192]; int read; while ((read=await source.ReadAsync(buffer,0,buffer.Length,timeout.Token))>0) { if (memory.Length+read>1048576) throw new InvalidDataException("Payment image too large"); memory.Write(buffer,0,read); } memory.Position=0; BitmapImage image=new BitmapImage(); image.BeginInit(); image.CacheOption=BitmapCacheOption.OnLoad; image.StreamSource=memory; image.EndInit(); image.Freeze(); return image; } } }
        /// <summary>
        /// Cancellation is ignored silently, any other failure puts a retry hint in status, and
        /// nothing is written after disposal.
        /// </summary>
        async void LoadPassImage(Image target,Uri uri) { try { var image=await Task.Run(()=>LoadPassImageAsync(uri),lifetime.Token); if (!disposed) target.Source=image; } catch (OperationCanceledException) { } catch (Exception) { if (!disposed) status.Text=L.T("二维码加载失败，可重新查询当前订单。"); } }

        async Task CheckOrders(IEnumerable<string> ids) {
            // Re-entry guard: a check requested while another is awaiting is dropped, not queued.
            if (checkingOrders || disposed) return;
            RestorePassOrders();
            // An empty set returns before checkingOrders is set, so no busy state is shown.
            string[] owned=ids.Distinct().ToArray();
            if (owned.Length==0) return;
            // Compared after each await to tell whether the user left or reopened the view.
            int epoch=passViewEpoch;
            checkingOrders=true;
            UpdatePassActions();
            status.Text=L.T("正在处理…");
            try {
                // closed starts true so the plain-order loop reports closed only when every
                // queried order came back CLOSED.
                bool success=false,closed=true;string message="";
                bool pass=owned.Any(passOrders.ContainsKey);
                if (pass) {
                    try {
                        PassOrderResult query=await passOrderBook.Query(passOrderClient,session.Account.SessionKey,owned);
                        success=query.State=="SUCCESS";closed=query.State=="CLOSED";message=query.Message;
                    } catch (NativeCommerceException ex) {
                        // Marks the data stale and returns early; the finally block still resets
                        // checkingOrders.
                        passFresh=false;status.Text=ex.Message;return;
                    }
                }
                else if (retailOrders.Read(session.Account.SessionKey).Any(x=>x.Ids.Any(owned.Contains))) {
                    // Retail pass orders share the receipts store with the rest of the panel.
                    PassOrderResult query=await retailOrders.Query(passOrderClient,session.Account.SessionKey,owned,receipts,null);
                    success=query.State=="SUCCESS";closed=query.State=="CLOSED";message=query.Message;
                }
                else {
                    foreach (string id in owned) {
                        // Only ids recorded in orderIds are queried; an unknown id throws, and the
                        // outer catch marks the data stale and rethrows.
                        if (!orderIds.Contains(id)) throw new InvalidOperationException("Unknown payment order");
                        try {
                            IDictionary<string,object> result=await client.Post("/orders/status",new Dictionary<string,object>{{"orderId",id}});
                            string state=CommerceData.Text(result,"status");
                            // Any other state counts as malformed, and the catch below then treats
                            // that order as not closed.
                            if (state!="SUCCESS"&&state!="CLOSED"&&state!="PADDING") throw new NativeCommerceException(L.T("服务端返回的数据格式无效。"),200,false);
                            // The first SUCCESS ends the loop, so the remaining orders are not
                            // queried.
                            if (state=="SUCCESS") {success=true;message=CommerceData.Text(result,"message");break;}
                            if (state!="CLOSED") closed=false;
                        } catch (NativeCommerceException) {closed=false;passFresh=false;}
                    }
                }
                if (success||closed) {
                    // Success and closure both forget the orders so they are not checked again.
                    foreach (string id in owned) {orderIds.Remove(id);passOrders.Remove(id);}
                    if (disposed||!IsVisible||epoch!=passViewEpoch) {passFresh=false;refreshOnVisible=true;return;}
                    // The epoch is read again after Load because the user may switch views during
                    // that await.
                    ClosePassPayment();ClosePassOverlay();StopPaymentClock();bool refreshed=await Load(tab);
                    if (!disposed&&IsVisible&&epoch==passViewEpoch) {
                        // Pass orders get fixed wording chosen by success and refresh result;
                        // other orders prefer the server message.
                        status.Text=pass
                            ?(success?(refreshed?L.T("支付成功，账户权益已刷新。"):L.T("订单已处理，权益刷新尚未成功。请重新打开战令核对权益及代金券余额。")):L.T("订单已关闭。"))
                            :message.Length>0?message:L.T(success?"订单已完成":"订单已关闭，请重新下单");
                        if (pass&&success) ShowPaymentReceipt(refreshed,message);
                    }
                } else status.Text=L.T(closed?"订单已关闭。":"服务器尚未确认支付，请稍后查询。");
            } catch {passFresh=false;throw;}
            finally {checkingOrders=false;UpdatePassActions();}
        }

        /// <summary>
        /// Battle-pass paths need PassClaimsReady, and the bonus path also needs PassPurchaseReady.
        /// Before posting, matching claimable and unclaimed rewards are recorded as
        /// passId:rewardId: all of them for claim-all, one for a single claim. Claim responses
        /// build their receipt through ClaimReceipt, and bonus responses read their level counts
        /// through ServerNumber. The finally block always clears pending and claimingRewards. For
        /// battle-pass paths it also increments receipts.PassRevision and raises Changed, even when the
        /// post fails.
        /// </summary>
        async Task PassPost(string path,IDictionary<string,object> fields) { if (pending||loading||disposed) return; bool battlePass=path.StartsWith("/battle-pass/",StringComparison.Ordinal); if (battlePass&&(!PassClaimsReady()||path=="/battle-pass/bundle/bonus"&&!PassPurchaseReady())) return; if (battlePass) { foreach (var pass in CommerceData.Rows(passData,"passes").OfType<IDictionary<string,object>>()) foreach (var reward in CommerceData.Rows(pass,"rewards").OfType<IDictionary<string,object>>()) if (CommerceData.Flag(reward,"claimable")&&!CommerceData.Flag(reward,"claimed")&&(path=="/battle-pass/claim-all"||path==string.Concat("/battle-pass/",CommerceData.Text(pass,"id"),"/claim")&&CommerceData.Text(fields,"rewardId")==CommerceData.Text(reward,"id"))) claimingRewards.Add(string.Concat(CommerceData.Text(pass,"id"),":",CommerceData.Text(reward,"id"))); passFresh=false;receipts.PassMutating=true; } pending=true;body.IsEnabled=false;UpdatePassActions();status.Text=L.T("正在处理…");int epoch=passViewEpoch; try { IDictionary<string,object> result=await passOrderClient.Post(path,fields);string receipt="";bool granted=false;if (path=="/battle-pass/claim-all"||path.EndsWith("/claim",StringComparison.Ordinal)) receipt=ClaimReceipt(result,out granted);else if (path=="/battle-pass/bundle/bonus") receipt=L.F("赠送凭证：升{0}级，转{1}张券",ServerNumber(result,"grantedLevels",1000000000000m),ServerNumber(result,"couponLevels",1000000000000m));if (disposed||!IsVisible||epoch!=passViewEpoch) { refreshOnVisible=true;return; }bool loadedAfterPass=await Load(tab);if (!disposed) status.Text=loadedAfterPass?(receipt.Length>0?receipt:L.T("操作成功，数据已刷新。")):(granted?receipt+" · ":"")+L.T("操作已确认，数据刷新失败。请刷新核对，勿重复提交。"); } finally { pending=false;claimingRewards.Clear();if (battlePass) { receipts.PassMutating=false;passRevision=++receipts.PassRevision;if (receipts.Changed!=null) receipts.Changed(); } if (!disposed) { body.IsEnabled=!loading;UpdatePassActions(); } } }
    }
}

/*
 * Creates season-pass and retail orders, shows WeChat and Alipay payment QR codes until a
 * deadline, and polls the server until payment is confirmed. CreateOrder blocks overlapping or
 * outdated work with the pending, loading and checkingOrders flags and the passViewEpoch counter.
 * It then creates the order through passOrderBook or CreateRetailOrder and either reloads
 * entitlements at once or hands the response to PaymentCore. PaymentCore gathers the order ids
 * into orderIds and paymentIds, builds a two-column QR grid, and opens the pass or retail payment
 * view. StartPaymentClock then hides the QR at the deadline and calls CheckOrders on every third
 * tick.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Reflection; using System.Runtime.CompilerServices; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Xml; using HandyControl.Controls; using UniformGrid=System.Windows.Controls.Primitives.UniformGrid;
namespace SelreRa {
internal sealed partial class NativeCommerceSurface : UserControl, IDisposable {
async Task CreateOrder(string field,string id){
  // Returns without a message while another order, a load or an order check is running, and also
  // after dispose or while hidden.
  if(pending||loading||checkingOrders||disposed||!IsVisible)return;
  bool pass=tab=="pass";
  // A retail order bumps passViewEpoch, so pass work that is still in flight sees a changed epoch
  // after its await and drops its result.
  if(!pass)passViewEpoch++;
  int epoch=passViewEpoch;
  if(pass&&passOrderBook.Creating)return;
  if(pass&&(field!="productId"||!PassPurchaseReady()||!PassProductAvailable(id)))return;
  // With season "3" and id "12", the offer key is "pass:3:12". ResumePendingOrder can claim this
  // key and end the call.
  string offer=pass?"pass:"+season+":"+id:tab+":"+id;
  if(await ResumePendingOrder(offer))return;
  creatingPassOrder=pass?OrderSelection(id):null;
  // A pass order expires 10 minutes from now, and never later than PassDeadline().
  if(pass){creatingPassOrder.Offer=offer;creatingPassOrder.Expires=DateTime.UtcNow.AddMinutes(10);if(PassDeadline()<creatingPassOrder.Expires)creatingPassOrder.Expires=PassDeadline();}
  pending=true;body.IsEnabled=false;UpdatePassActions();status.Text=L.T("正在创建订单…");
  try{
    // Returning here still runs the finally block, which clears pending and re-enables the body.
    if(!pass&&!RetailProductAvailable(field,id))return;
    if(!pass)retailSelection=RetailOrderSelection(field,id);
    // NumberStyles.None rejects signs and spaces, so an id like "-5" or " 7" is sent as a string
    // and not as a long.
    object product=id;long numericId;if(pass&&long.TryParse(id,NumberStyles.None,CultureInfo.InvariantCulture,out numericId))product=numericId;
    PassOrderResult passResult=null;
    IDictionary<string,object> response=pass?((passResult=await passOrderBook.Create(passOrderClient,session.Account.SessionKey,product,creatingPassOrder)).Response):await CreateRetailOrder(field,product);
    if(disposed)return;
    if(pass)RestorePassOrders();
    if(epoch!=passViewEpoch||!IsVisible||(pass&&tab!="pass"))return;
    // Any pass state other than "PADDING" ends the flow here: the tab reloads, the status reports
    // success or closure, and no QR is shown.
    if(passResult!=null&&passResult.State!="PADDING"){
      bool done=await Load(tab);
      if(!disposed&&IsVisible&&epoch==passViewEpoch){
        status.Text=L.T(passResult.State=="SUCCESS"?(done?"支付成功，账户权益已刷新。":"订单已处理，权益刷新尚未成功。请重新打开战令核对权益及代金券余额。"):"订单已关闭。");
        if(passResult.State=="SUCCESS")ShowPaymentReceipt(done,passResult.Message);
      }
      return;
    }
    await PaymentCore(response,false,passResult!=null);
  }catch{if(pass)passFresh=false;throw;}
  finally{pending=false;if(!disposed){body.IsEnabled=!loading;UpdatePassActions();}}
}
async Task PaymentCore(IDictionary<string,object> result,bool giftOrder,bool coveredChecked){
  IDictionary<string,object> channels=giftOrder?CommerceData.Object(result,"orders"):PaymentChannels(result);
  UniformGrid grid=new UniformGrid{Columns=2};
  List<string> paymentIds=new List<string>(PaymentOrderIds(result));
  bool image=false;
  bool pass=!giftOrder&&tab=="pass";
  // The QR lifetime starts at 10 minutes for pass orders and 5 minutes otherwise, and is later
  // capped by the pass deadline or the gift expiry.
  DateTime expires=DateTime.UtcNow.AddMinutes(pass?10:5);
  // A retail response with no QR and zero remaining cents counts as already paid.
  if(!giftOrder&&!pass&&!HasPaymentQr(result)&&RetailCents(Raw(result,"remainingAmountCents"))==0){
    status.Text=CommerceData.Text(result,"message");if(status.Text.Length==0)status.Text=L.T("订单已完成");
    return;
  }
  if(pass){
    passOrderBook.Record(session.Account.SessionKey,result,creatingPassOrder??new PassOrderView());
    RestorePassOrders();
  }
  if(pass&&PassDeadline()<expires)expires=PassDeadline();
  if(giftOrder){
    IDictionary<string,object> alipay=CommerceData.Object(channels,"alipay");
    IDictionary<string,object> wechat=CommerceData.Object(channels,"wechat");
    DateTime giftExpires;
    // A gift is rejected unless priceCents is exactly 600, expiresAt parses as a future UTC time,
    // both channels are valid, and their order ids differ.
    if(CommerceData.Number(result,"priceCents")!=600||!DateTime.TryParse(CommerceData.Text(result,"expiresAt"),CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out giftExpires)||giftExpires<=DateTime.UtcNow||!ValidGiftChannel(alipay)||!ValidGiftChannel(wechat)||CommerceData.Text(alipay,"orderId")==CommerceData.Text(wechat,"orderId"))throw new NativeCommerceException(L.T("暂时无法确认结果，请先刷新原订单再重试"),200,true);
    if(giftExpires<expires)expires=giftExpires;
  }
  foreach(string key in new[]{"wechat","alipay"}){
    IDictionary<string,object> channel=CommerceData.Object(channels,key);
    string id=CommerceData.Text(channel,"orderId");
    // Ids that are empty or longer than 128 characters (200 for gifts) are not recorded at all.
    if(id.Length==0||id.Length>(giftOrder?200:128))continue;
    orderIds.Add(id);if(!paymentIds.Contains(id))paymentIds.Add(id);
    if(pass)passOrders[id]=creatingPassOrder??new PassOrderView();
    // The id stays recorded for polling, but the channel gets no image.
    if(!giftOrder&&CommerceData.Text(channel,"qrCode").Length==0&&(pass||RetailCents(Raw(result,"remainingAmountCents"))<=0))continue;
    image=true;
    StackPanel panel=new StackPanel{Margin=new Thickness(8)};
    panel.Children.Add(Text(L.T(key=="wechat"?"微信支付":"支付宝"),18));
    Image pictures=new Image{Width=240,Height=240,Stretch=Stretch.Uniform};
    panel.Children.Add(pictures);grid.Children.Add(panel);
    if(giftOrder){
      string encoded=(string)channel["qrCode"];
      // Decoding runs off the UI thread and is cancelled through lifetime. Any decode failure
      // becomes the same retryable exception.
      pictures.Source=await Task.Run(()=>{try{return DecodeGiftImage(encoded);}catch(Exception){throw new NativeCommerceException(L.T("暂时无法确认结果，请先刷新原订单再重试"),200,true);}},lifetime.Token);
    }else LoadPassImage(pictures,client.OrderImage(key,id));
  }
  foreach(string id in paymentIds)orderIds.Add(id);
  if(image){
    if(pass)ShowPassPayment(result,grid,paymentIds,true,expires);
    else ShowRetailPayment(result,grid,paymentIds,giftOrder,expires);
    status.Text=L.T("订单已创建，支付结果以服务器确认为准。");
  }else if(paymentIds.Count>0){
    if(pass){
      ShowPassPayment(result,grid,paymentIds,false,expires);
      status.Text=L.T("订单已提交，正在查询结果…");
      // Skipped when coveredChecked is true, which is always the case for pass orders coming from
      // CreateOrder.
      if(!coveredChecked)await CheckOrders(paymentIds);
    }else if(RetailCents(Raw(result,"remainingAmountCents"))==0){
      status.Text=CommerceData.Text(result,"message");
      if(status.Text.Length==0)status.Text=L.T("订单已完成");
    }else throw new NativeCommerceException(L.T("订单信息未完整返回，请关闭页面核对账户后再操作。"),200,true);
  }else throw new NativeCommerceException(L.T("暂时无法确认结果，请先刷新原订单再重试"),200,true);
}
/// <summary>
/// StopPaymentClock runs before the new handler is attached. The tick count is local to each
/// handler.
/// </summary>
void StartPaymentClock(UIElement pictures,IEnumerable<string> ids,DateTime deadline){StopPaymentClock();int ticks=0;paymentTick=async(_,__)=>{
  if(disposed||dialog.Visibility!=Visibility.Visible){StopPaymentClock();return;}
  if(DateTime.UtcNow>=deadline){pictures.Visibility=Visibility.Collapsed;status.Text=L.T("二维码已到期，仍可核对支付结果");StopPaymentClock();return;}
  // Polls only on every third tick.
  if(++ticks%3!=0)return;
  // Cancellation is ignored. Other errors are shown in the status line, and the clock keeps
  // running.
  try{await CheckOrders(ids);}catch(OperationCanceledException){}catch(Exception ex){if(!disposed)status.Text=ex.Message;}
};paymentClock.Tick+=paymentTick;paymentClock.Start();}
}
}

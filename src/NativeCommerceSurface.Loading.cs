/*
 * Loads each storefront tab and runs the starter gift purchase. Load increments a generation
 * counter on each call, and after every await it drops its results if the panel was disposed or a
 * newer load has started. The shop and member tabs fetch the account and catalog side by side and
 * fall back to the cached catalog if that request fails. The pass tab needs both requests plus the
 * selected season's pass data. ReadFirstGift returns null when the server has no gift endpoint,
 * and BuyFirstGift reads the gift again to confirm it before creating an order and paying.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
namespace SelreRa
{
sealed partial class NativeCommerceSurface:UserControl,IDisposable
{
async Task<bool>Load(string target)
{
// Switching tabs tears down the previous tab's storefront and pass view, while reloading the same
// tab keeps them.
if(tab!=target)
{
StopStorefront();
LeavePassView();
}
// Gift data stays stale until a new status read completes, and BuyFirstGift refuses to run during
// that time.
if(target=="shop")firstGiftFresh=false;
if(target!="pass")
{
passSection="overview";
taskHost=null;
taskData=null;
taskGeneration++;
}
else if(passSection=="tasks")
{
taskGeneration++;
taskData=null;
taskSeason="";
}
tab=target;
// Any later Load call moves generation past request, so every later comparison discards this
// load's work.
int request=++generation;
loading=true;
passFresh=false;
refreshOnVisible=false;
body.IsEnabled=false;
UpdatePassActions();
UpdatePassDialog();
if(tab=="pass"&&IsVisible)passClock.Start();
else passClock.Stop();
status.Text=L.T("正在加载…");
SelectNavigation();
try
{
var accountTask=client.Post("/info");
var catalogTask=client.Post(target=="shop"?"/recharge":target=="member"?"/product":"/battle-pass/seasons");
if(target=="pass")
{
// Here a failure in either request reaches the outer catch and shows the retry button.
await Task.WhenAll(accountTask,catalogTask);
if(disposed||request!=generation)return false;
account=accountTask.Result;
storeAccountReady=true;
storeAccountError="";
offers=catalogTask.Result;
}
else
{
var accountObserved=ObserveStoreAccount(accountTask,request);
// The last good catalog stays in place if this request fails, and only storeCatalogError is set.
offers=target=="shop"?shopOffers:memberOffers;
try
{
var loaded=await catalogTask;
if(disposed||request!=generation)return false;
offers=loaded;
if(target=="shop")shopOffers=loaded;
else memberOffers=loaded;
storeCatalogError="";
}
catch(OperationCanceledException){throw;}
catch(Exception error)
{
if(disposed||request!=generation)return false;
// 目录失败不能永久清空缓存；当前账户仍继续更新。
storeCatalogError=error.Message;
}
await accountObserved;
if(disposed||request!=generation)return false;
}
if(tab=="pass")
{
seasons=offers;
var current=CommerceData.Text(CommerceData.Object(seasons,"current"),"season");
var previous=CommerceData.Text(CommerceData.Object(seasons,"previous"),"season");
// A remembered season is kept only while it is still current or previous, otherwise current is
// used.
if(String.IsNullOrEmpty(season)||(season!=current&&season!=previous))season=current;
loadSeason=season;
var loadedPass=await client.Post("/battle-pass",new Dictionary<string,object>{{"season",season}});
if(disposed||request!=generation)return false;
// A response for any other season is treated as malformed.
if(CommerceData.Text(loadedPass,"season")!=season)throw new InvalidDataException(L.T("服务端返回的数据格式无效。"));
passData=NormalizePassCatalog(loadedPass);
passFresh=true;
RestorePassOrders();
}
if(storeAccountReady) retailOrders.LastBalance = Balance(account);
DrawAccount();Draw();ReceiptChanged();
body.IsEnabled=!pending;
status.Visibility=target=="pass"?Visibility.Collapsed:Visibility.Visible;
// Other tabs show the non-empty account and catalog errors, one per line, and nothing when both
// succeeded.
status.Text=target=="pass"?L.T("点击高亮奖励单领；全部一键领取可领取所有已开放档位的奖励。"):String.Join("\n",new[]{storeAccountError,storeCatalogError}.Where(value=>!String.IsNullOrEmpty(value)));
if(target=="shop")LoadFirstGift(ReadFirstGift(),request);
return !disposed&&request==generation;
}
catch(Exception error)
{
if(!disposed&&request==generation)
{
passFresh=false;
status.Text=error.Message;
// The retry reloads whatever tab is active at click time.
var retry=Action("重试",()=>Load(tab));
retry.HorizontalAlignment=HorizontalAlignment.Left;retry.VerticalAlignment=VerticalAlignment.Top;
body.Content=retry;
}
return false;
}
finally
{
// Only the newest live load unlocks the panel, so an older load that finishes late cannot unlock a
// newer one.
if(!disposed&&request==generation)
{
loading=false;
body.IsEnabled=!pending;
UpdatePassActions();
UpdatePassDialog();
if(tab=="pass"&&passSection=="tasks"&&!pending)QueuePassTasks();
}
}
}

async Task<IDictionary<string,object>>ReadFirstGift()
{
try
{
var gift=await client.Post("/first-purchase-gift/status");
if(CommerceData.Object(gift,"nextDayReward")==null)throw new InvalidDataException(L.T("服务端返回的数据格式无效。"));
return gift;
}
catch(OperationCanceledException){throw;}
catch(NativeCommerceException error)
{
// 旧服务器没有首充礼包接口时，常规商城仍必须可用。
if(error.Status==404||error.Status==405)return null;
throw;
}
}
async Task LoadFirstGift(Task<IDictionary<string,object>>task,int request)
{
try
{
var loaded=await task;
// The result is dropped after a newer load, a tab change, or when no panel exists.
if(disposed||request!=generation||tab!="shop"||firstGiftPanel==null)return;
firstGift=loaded;firstGiftFresh=true;
firstGiftPanel.Children.Clear();
DrawFirstGift(firstGiftPanel);
firstGiftPanel.Visibility=firstGiftPanel.Children.Count>0?Visibility.Visible:Visibility.Collapsed;
}
catch(OperationCanceledException){}
catch(Exception error){if(!disposed&&request==generation)status.Text=error.Message;}
finally{if(!disposed&&request==generation)UpdatePassActions();}
}
async Task BuyFirstGift(decimal expectedPrice)
{
// Blocks overlapping purchases and purchases made from stale or hidden gift data.
if(pending||retailOrders.Creating||disposed||!IsVisible||tab!="shop"||!firstGiftFresh)return;
if(await ResumePendingOrder("shop:firstGift"))return;
// If the pass view epoch changes while the order is being created, payment is skipped, but the
// order is still recorded.
int epoch=passViewEpoch;
pending=true;
retailOrders.Creating=true;
body.IsEnabled=false;
try
{
var gift=await ReadFirstGift();
// The price in cents must equal expectedPrice, so any change forces the user to confirm again.
if(gift==null||!CommerceData.Flag(gift,"eligible")||CommerceData.Flag(gift,"purchased")||CommerceData.Number(gift,"priceCents")!=expectedPrice)throw new InvalidOperationException(L.T("商品价格或权益已变化，请重新确认后购买。"));
var order=await passOrderClient.Post("/first-purchase-gift/orders");
RecordGiftOrder(order);
if(disposed||!IsVisible||epoch!=passViewEpoch)return;
await Payment(order,true);
}
finally
{
retailOrders.Creating=false;
pending=false;
// The body stays disabled while a load is still running.
if(!disposed)body.IsEnabled=!loading;
}
}
}
}

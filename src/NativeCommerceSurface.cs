/*
 * Builds the season-pass reward cards and the checks that decide when claims and purchases are
 * allowed, for a partial WPF control that also holds the state of the store, orders, receipts and
 * memberships. RewardContent turns one reward row into a card-shaped button and registers a
 * closure that repaints it from shared state such as claimingRewards and the selected season.
 * Whether a claim is allowed depends on a chain of checks: PassClaimsReady and PassPurchaseReady
 * both need PassSnapshotReady, which in turn reads PassDeadline. Artwork decoded from embedded
 * resources is cached in a static dictionary that all instances share.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Reflection; using System.Runtime.CompilerServices; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Documents; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Threading;
namespace SelreRa {
internal sealed partial class NativeCommerceSurface:UserControl,IDisposable {
/// <summary>
/// lifetime is created with the control, and root, accountBar, body, status, dialog and navigation
/// are built once here, so their fields never change.
/// </summary>
readonly NativeCommerceClient client;readonly FixedLobbySession session;readonly CancellationTokenSource lifetime=new CancellationTokenSource();readonly DockPanel root=new DockPanel{Background=ModernControls.Brush("#0D1621")};readonly StackPanel accountBar=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(22,10,18,10)};readonly ContentControl body=new ContentControl();readonly TextBlock status=new TextBlock{Foreground=ModernControls.Brush("#94A3AC")};readonly Border dialog=new Border();readonly StackPanel navigation=new StackPanel{Orientation=Orientation.Horizontal};
#region Shared state
IDictionary<string,object> account,offers,passData,seasons,firstGift;Panel firstGiftPanel;
/// <summary>
/// paymentClock fires every two seconds once started. orderIds compares with ordinal rules, so
/// order ids that differ only in case count as different orders.
/// </summary>
readonly DispatcherTimer paymentClock=new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};EventHandler paymentTick;bool checkingOrders;readonly HashSet<string> orderIds=new HashSet<string>(StringComparer.Ordinal);
/// <summary>
/// tab starts on "seasons", so the pass checks below stay false until the pass tab is selected.
/// </summary>
string tab="seasons",season;int generation;bool pending,disposed,loading,passFresh,refreshOnVisible;
Task<bool> loadTask;string loadSeason;string boundaryKey;
/// <summary>
/// claimingRewards holds "passId:rewardId" keys, the same form RewardContent builds to show a
/// reward as in progress.
/// </summary>
readonly HashSet<string> claimingRewards=new HashSet<string>(StringComparer.Ordinal);string[] passPaymentIds;DateTime passPaymentDeadline,passPaymentNext;
/// <summary>
/// The coupon journal sits under the per-user local application data folder, not next to the
/// program.
/// </summary>
readonly string couponJournalPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DOTA6.6","pass-coupon.json");
#endregion
#region Pass presentation state
/// <summary>
/// passSection starts on "levels".
/// </summary>
Action passDialogUpdate;string passDialogSeason;IInputElement passDialogFocus;readonly HashSet<Action> passActions=new HashSet<Action>();readonly DispatcherTimer passClock=new DispatcherTimer();double passScrollOffset;ListBox passTracks;readonly Button backToWorkspace=new Button{Content=L.T("启动游戏"),Style=(Style)Application.Current.TryFindResource("ImageButton"),FontSize=15,Height=36};readonly Button orderHistory=new Button{Content=L.T("查看订单"),Style=(Style)Application.Current.TryFindResource("ImageButton")};Style primaryActionStyle,ordinaryActionStyle;string passSection="levels",taskSeason;int passMilestone,taskGeneration,taskReadGeneration;IDictionary<string,object> taskData;Task taskRead;ContentControl taskHost;Panel milestoneRows;PassColumnRange passColumns;
#endregion
#region Store, account and receipt state
readonly Dictionary<string,PassOrderView> passOrders=new Dictionary<string,PassOrderView>(StringComparer.Ordinal);PassOrderView creatingPassOrder;
#endregion
Queue<Grant[]> grantQueue;Grant[] activeGrantPage;Action passReceiptDismiss;
bool milestoneScheduled,taskFailed;readonly PassOrderBook passOrderBook;readonly NativeCommerceClient passOrderClient;readonly HashSet<string> retailOrderIds;int passViewEpoch;
#region Store state
bool storeAccountReady,firstGiftFresh;readonly Grid commerceScene=new Grid();string storeAccountError,storeCatalogError;IDictionary<string,object> shopOffers,memberOffers;TextBox voucherInput;TextBlock storePersonaText,storeCoinText,storeVoucherText;Button storeRedeemButton,storeRetryButton;StackPanel giftRewardHost;
#endregion
#region Account, penalty and receipt state
readonly DispatcherTimer membershipClock=new DispatcherTimer();readonly DispatcherTimer penaltyClock=new DispatcherTimer();TextBlock dailyPenaltyText;Task<bool> accountRefresh;int accountRefreshGeneration;Button retailQuery;RetailSelection retailSelection;IDictionary<string,object> memberAccount;MonthlyMember[] members;
readonly ReceiptBook receipts;readonly Border receiptDialog=new Border();IInputElement receiptFocus;Button receiptConfirm;Action receiptListener;bool receiptBlocked,receiptExternal;
#endregion
int passRevision;
#region Retail store state
readonly RetailOrderBook retailOrders;
#endregion
/// <summary>
/// The cache is static and keyed "name@width", so every instance shares decoded images, and one
/// resource decoded at two widths is stored twice.
/// </summary>
static readonly Dictionary<string,BitmapSource> artwork=new Dictionary<string,BitmapSource>(StringComparer.Ordinal);
/// <summary>
/// A name starting with "fm:" loses that prefix and is read from the FmRoom resource namespace; any
/// other name is read from Commerce. OnLoad decodes the whole image before the using block disposes
/// the stream, and Freeze lets the bitmap be shared. A missing resource caches nothing and returns
/// null, so the lookup runs again on the next call.
/// </summary>
static BitmapSource Artwork(string name,int width) {string key=name+"@"+width;BitmapSource source;if(!artwork.TryGetValue(key,out source)) {using(System.IO.Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name.StartsWith("fm:",StringComparison.Ordinal)?"SelreRa.FmRoom."+name.Substring(3):"SelreRa.Commerce."+name)) { if(stream!=null) {BitmapImage image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.DecodePixelWidth=width;image.StreamSource=stream;image.EndInit();image.Freeze();source=image;artwork[key]=source;}}}return source;}
/// <summary>
/// Always decodes at 128 pixels wide and then scales to size, so every Art call for one name reuses
/// the same cache entry, such as "warehouse.png@128".
/// </summary>
static Image Art(string name,double size) {return new Image{Source=Artwork(name+".png",128),Width=size,Height=size,Stretch=Stretch.Uniform,Margin=new Thickness(0,0,16,0)};}
/// <summary>
/// Searches depth first, checking each child and then everything below it before moving to the next
/// sibling. The root itself is never tested, and the result is null when nothing matches.
/// </summary>
static T FindVisual<T>(DependencyObject root) where T:DependencyObject {if(root==null) return null;for(int index=0;index<VisualTreeHelper.GetChildrenCount(root);index++) {DependencyObject child=VisualTreeHelper.GetChild(root,index);T result=child as T;if(result!=null) return result;result=FindVisual<T>(child);if(result!=null) return result;}return null;}
/// <summary>
/// Replaces the ListBox template with a bare ScrollViewer that scrolls only sideways and holds an
/// ItemsPresenter. Items are laid out left to right in a VirtualizingStackPanel.
/// </summary>
static ListBox HorizontalList() {ListBox list=new ListBox{BorderThickness=new Thickness(0),Background=Brushes.Transparent,Foreground=Brushes.White};FrameworkElementFactory scroll=new FrameworkElementFactory(typeof(ScrollViewer));scroll.Name="PART_ScrollViewer";scroll.SetValue(Control.BackgroundProperty,Brushes.Transparent);scroll.SetValue(ScrollViewer.CanContentScrollProperty,true);scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty,ScrollBarVisibility.Auto);scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty,ScrollBarVisibility.Disabled);scroll.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));list.Template=new ControlTemplate(typeof(ListBox)) {VisualTree=scroll};FrameworkElementFactory panel=new FrameworkElementFactory(typeof(VirtualizingStackPanel));panel.SetValue(VirtualizingStackPanel.OrientationProperty,Orientation.Horizontal);list.ItemsPanel=new ItemsPanelTemplate(panel);
// Recycling virtualization with content scrolling makes the list scroll item by item. Each item's
// template is a bare ContentPresenter that cannot take focus, so items get no selection highlight
// and no keyboard focus.
list.SetValue(VirtualizingStackPanel.IsVirtualizingProperty,true);list.SetValue(VirtualizingStackPanel.VirtualizationModeProperty,VirtualizationMode.Recycling);list.SetValue(ScrollViewer.CanContentScrollProperty,true);Style item=new Style(typeof(ListBoxItem));item.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(0)));item.Setters.Add(new Setter(FrameworkElement.MarginProperty,new Thickness(0)));item.Setters.Add(new Setter(UIElement.FocusableProperty,false));ControlTemplate content=new ControlTemplate(typeof(ListBoxItem));content.VisualTree=new FrameworkElementFactory(typeof(ContentPresenter));item.Setters.Add(new Setter(Control.TemplateProperty,content));list.ItemContainerStyle=item;return list;}
/// <summary>
/// An item reward falls back to itemCode when itemName is empty, while any other type is labelled
/// as currency and shows a coin. A remark longer than 600 characters is dropped entirely. The grid
/// has three rows: a 20-pixel title, a body that takes the remaining space, and a 26-pixel status
/// footer.
/// </summary>
UIElement RewardContent(RewardRow row) {IDictionary<string,object> reward=row.Reward;bool item=CommerceData.Text(reward,"type")=="item";string name=item?CommerceData.Text(reward,"itemName"):L.T("贝币");if(name.Length==0) name=CommerceData.Text(reward,"itemCode");string note=CommerceData.Text(reward,"remark");string state=RewardStateText(reward,row.Pass);if(note.Length>600) note="";decimal owned=RewardOwned(reward);Grid stack=new Grid();stack.RowDefinitions.Add(new RowDefinition{Height=new GridLength(20)});stack.RowDefinitions.Add(new RowDefinition());
// The art gets a right margin only when a remark or owned count sits beside it, and item art is
// drawn at 45% opacity.
stack.RowDefinitions.Add(new RowDefinition{Height=new GridLength(26)});TextBlock title=Text(name+" ×"+CommerceData.Number(reward,"quantity"),14);title.Margin=new Thickness(0);title.TextWrapping=TextWrapping.NoWrap;title.MaxHeight=24;title.TextTrimming=TextTrimming.CharacterEllipsis;stack.Children.Add(title);DockPanel body=new DockPanel();Grid.SetRow(body,1);stack.Children.Add(body);Image art=Art(item?"warehouse":"coin",item?26:32);art.Margin=new Thickness(0,0,item||note.Length>0?6:0,0);art.VerticalAlignment=VerticalAlignment.Center;if(item) art.Opacity=.45;DockPanel.SetDock(art,Dock.Left);body.Children.Add(art);if(item||note.Length>0) {StackPanel panel=new StackPanel{VerticalAlignment=VerticalAlignment.Center};if(note.Length>0) {TextBlock text=Text(note,13);text.Foreground=PassRewardStyle.RemarkInk;text.Margin=new Thickness(0);text.MaxHeight=36;text.TextTrimming=TextTrimming.CharacterEllipsis;panel.Children.Add(text);}if(item) {TextBlock owns=Text(L.T("拥有数量：")+owned,13);owns.Margin=new Thickness(0,2,0,0);owns.MaxHeight=20;owns.TextWrapping=TextWrapping.NoWrap;owns.TextTrimming=TextTrimming.CharacterEllipsis;panel.Children.Add(owns);}body.Children.Add(panel);}
TextBlock caption=Text(state,14);caption.Margin=new Thickness(0);caption.VerticalAlignment=VerticalAlignment.Center;caption.TextWrapping=TextWrapping.NoWrap;caption.TextTrimming=TextTrimming.CharacterEllipsis;caption.TextAlignment=TextAlignment.Center;DockPanel footerInner=new DockPanel{HorizontalAlignment=HorizontalAlignment.Center};Image stateIcon=new Image{Tag="reward-state-icon",Width=13,Height=13,Margin=new Thickness(0,0,4,0),VerticalAlignment=VerticalAlignment.Center,Visibility=Visibility.Collapsed};footerInner.Children.Add(stateIcon);footerInner.Children.Add(caption);Border footer=new Border{Child=footerInner,Background=ModernControls.Brush("#0A141D"),BorderThickness=new Thickness(0,1,0,0),BorderBrush=ModernControls.Brush("#263C48")};Grid.SetRow(footer,2);stack.Children.Add(footer);
// The click handler checks season, readiness and flags again when it runs, and returns false
// without sending a request if any check fails. The card is tagged "claimed" before "claimable",
// so a reward with both flags counts as claimed. Cards are 112 pixels wide; the final row sizes to
// its content.
Button claim=Action(state,()=>row.Season==season&&PassClaimsReady()&&CommerceData.Flag(reward,"claimable")&&!CommerceData.Flag(reward,"claimed")?PassPost("/battle-pass/"+Uri.EscapeDataString(row.PassId)+"/claim",new Dictionary<string,object>{{"season",row.Season},{"rewardId",CommerceData.Text(reward,"id")}}):Task.FromResult(false),false,false);claim.Style=PassRewardStyle.Card;claim.Tag=CommerceData.Flag(reward,"claimed")?"claimed":(CommerceData.Flag(reward,"claimable")?"claim":"locked");caption.Foreground=CommerceData.Flag(reward,"claimed")?PassRewardStyle.ClaimedInk:(CommerceData.Flag(reward,"claimable")?PassRewardStyle.ClaimInk:caption.Foreground);claim.Content=stack;claim.Width=row.Final?double.NaN:112;claim.Height=PassTrackRowHeight()-(row.Final?30:8);claim.Padding=new Thickness(4,3,4,3);claim.Margin=new Thickness(0,0,4,0);claim.HorizontalContentAlignment=HorizontalAlignment.Stretch;
// The final row uses a compact layout: the body is collapsed, the art shrinks to 20 pixels beside
// a wrapping title, and the button's height follows its content with a minimum of 36.
if(row.Final) {stack.Children.Remove(title);body.Children.Remove(art);body.Visibility=Visibility.Collapsed;DockPanel flow=new DockPanel();art.Width=art.Height=20;art.Margin=new Thickness(0,0,5,0);flow.Children.Add(art);title.FontSize=caption.FontSize=12;title.MaxHeight=double.PositiveInfinity;title.TextWrapping=TextWrapping.Wrap;flow.Children.Add(title);stack.Children.Add(flow);stack.RowDefinitions[0].Height=GridLength.Auto;stack.RowDefinitions[1].Height=new GridLength(0);stack.RowDefinitions[2].Height=GridLength.Auto;claim.Height=double.NaN;claim.MinHeight=36;claim.Margin=new Thickness(0,1,0,1);}
// The state text is always the last part of description. The repaint closure depends on this: it
// removes state.Length characters from the end and puts the current state in their place.
string description=name+" ×"+CommerceData.Number(reward,"quantity")+(note.Length>0?"\n"+note:"")+(item?"\n"+L.T("拥有数量：")+owned:"")+"\n"+state;claim.ToolTip=description;ToolTipService.SetShowOnDisabled(claim,true);AutomationProperties.SetName(claim,description);string paintedState=null;
// The closure runs each time the pass view refreshes. "loading" wins over the reward flags while
// the reward's key is in claimingRewards. paintedState remembers the last style painted, so
// brushes are rebuilt only when the style actually changes.
TrackPassAction(claim,()=>{claim.IsEnabled=row.Season==season&&PassClaimsReady()&&CommerceData.Flag(reward,"claimable")&&!CommerceData.Flag(reward,"claimed");bool rewardClaiming=claimingRewards.Contains(row.PassId+":"+CommerceData.Text(reward,"id"));string rewardState=rewardClaiming?L.T("处理中…"):state;string rewardStyle=rewardClaiming?"loading":(CommerceData.Flag(reward,"claimed")?"claimed":(CommerceData.Flag(reward,"claimable")?"claim":"locked"));if((string)claim.Tag!=rewardStyle) claim.Tag=rewardStyle;if(paintedState!=rewardStyle) {paintedState=rewardStyle;caption.Foreground=ModernControls.Brush(rewardStyle=="claim"?"#172029":(rewardStyle=="claimed"?"#A9D5BB":(rewardStyle=="loading"?"#E1EAF0":"#A8BDC8")));caption.FontWeight=rewardStyle=="claim"?FontWeights.Bold:FontWeights.Normal;footer.Background=ModernControls.Brush(rewardStyle=="claim"?"#C4A361":(rewardStyle=="claimed"?"#193A2C":(rewardStyle=="loading"?"#2B4554":"#0A141D")));footer.BorderBrush=ModernControls.Brush(rewardStyle=="claim"?"#E0C58C":(rewardStyle=="claimed"?"#3D6252":(rewardStyle=="loading"?"#6E8B9B":"#263C48")));
// Locked item art ends up at 0.45 × 0.65 ≈ 0.29 opacity. The icon appears only on a locked card
// that lacks a level or an activation, and a level shortfall wins: with a pass at level 5 and a
// reward needing level 8, the lock icon is shown even if activation is also missing.
art.Opacity=(item?.45:1)*(rewardStyle=="locked"?.65:1);bool level=CommerceData.Number(row.Pass,"level")<CommerceData.Number(reward,"level");bool activation=CommerceData.Number(row.Pass,"rmbPrice")>0&&!CommerceData.Flag(row.Pass,"purchased");stateIcon.Visibility=rewardStyle=="locked"&&(level||activation)?Visibility.Visible:Visibility.Collapsed;if(stateIcon.Visibility==Visibility.Visible) stateIcon.Source=Artwork(level?"fm:Lock.png":"fm:Shield.png",26);}
// Text, tooltip and accessible name change only when the shown state changes.
if(caption.Text!=rewardState) {caption.Text=rewardState;claim.ToolTip=description.Substring(0,description.Length-state.Length)+rewardState;AutomationProperties.SetName(claim,(string)claim.ToolTip);}});return claim;}
/// <summary>
/// Order of checks: claimed, then claimable, then the shortfalls. Activation is missing when
/// rmbPrice is above zero and the pass is not purchased. If both level and activation are missing,
/// the reward level appears in the activation message; if only the level is missing, the level
/// message is used; otherwise a fixed text is returned.
/// </summary>
static string RewardStateText(IDictionary<string,object> reward,IDictionary<string,object> pass) {if(CommerceData.Flag(reward,"claimed")) return L.T("已领取");if(CommerceData.Flag(reward,"claimable")) return L.T("领取");bool level=CommerceData.Number(pass,"level")<CommerceData.Number(reward,"level");bool activation=CommerceData.Number(pass,"rmbPrice")>0&&!CommerceData.Flag(pass,"purchased");return level?L.F(activation?"{0} 级 · 需激活":"需 {0} 级",CommerceData.Number(reward,"level")):L.T(activation?"需激活档位":"暂不可领取");}
/// <summary>
/// When the inventory has several entries with the same itemCode, the last one wins. LastOrDefault
/// passes null to CommerceData.Number when nothing matches.
/// </summary>
decimal RewardOwned(IDictionary<string,object> reward) {string code=CommerceData.Text(reward,"itemCode");IDictionary<string,object> last=CommerceData.Rows(passData,"inventory").OfType<IDictionary<string,object>>().LastOrDefault(entry=>CommerceData.Text(entry,"itemCode")==code);return CommerceData.Number(last,"quantity");}
/// <summary>
/// The payment ids are always cleared, but the overlay closes only when the dialog is currently
/// showing the pass-payment overlay, so other open dialogs stay as they are.
/// </summary>
void ClosePassPayment() {passPaymentIds=null;if((string)dialog.Tag=="pass-payment") ClosePassOverlay();}
/// <summary>
/// The "active" phase ends at endsAt; any other phase ends at claimEndsAt. The time is parsed with
/// the invariant culture and treated as UTC. A value that cannot be parsed gives MinValue, and no
/// current time is earlier than that, so the snapshot counts as expired.
/// </summary>
DateTime PassDeadline() {DateTime value;return DateTime.TryParse(CommerceData.Text(passData,CommerceData.Text(passData,"phase")=="active"?"endsAt":"claimEndsAt"),CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out value)?value:DateTime.MinValue;}
/// <summary>
/// The snapshot is usable only while the control is alive, the data is fresh, the pass tab is
/// shown, the data's season equals the selected season, the phase allows claiming and the deadline
/// has not passed.
/// </summary>
bool PassSnapshotReady() {string phase=CommerceData.Text(passData,"phase");return !disposed&&passFresh&&tab=="pass"&&CommerceData.Text(passData,"season")==season&&(phase=="active"||phase=="claim-only")&&DateTime.UtcNow<PassDeadline();}
/// <summary>
/// Claims are blocked while a load, mutation, order check, receipt mutation, or pass order creation
/// or check is in progress, so that two server changes never overlap.
/// </summary>
bool PassClaimsReady() {return !loading&&!pending&&!checkingOrders&&!receipts.PassMutating&&!passOrderBook.Creating&&!passOrderBook.Checking&&PassSnapshotReady();}
/// <summary>
/// Purchases also need the "active" phase, so a claim-only season still allows claiming but not
/// buying.
/// </summary>
bool PassPurchaseReady() {return PassClaimsReady()&&!passOrderBook.Creating&&CommerceData.Text(passData,"phase")=="active";}
/// <summary>
/// Only the level and coupon editors are closed here; any other dialog is left open.
/// </summary>
void ClosePassEditor() {if((string)dialog.Tag=="pass-level"||(string)dialog.Tag=="pass-coupon") ClosePassOverlay();}
}}

/*
 * Holds the store panel's order bookkeeping and pass-track rendering. Payment responses arrive in
 * either a nested "orders" shape or a flat shape, and helpers reduce them to bounded order ids, QR
 * presence and per-rail channels. PassOrderBook and the retail book record orders per account and
 * keep one in-flight status check per order; the books are attached to the lobby session through
 * weak tables. The pass track is a virtual list of level columns: each level's descriptor is built
 * lazily and cached up to a bound, and tiles rebuild their content whenever their DataContext
 * changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace SelreRa {
  sealed partial class NativeCommerceSurface : UserControl, IDisposable {
    /// <summary>
    /// Yields null when the value is missing, a bool, unparsable as an invariant-culture float, or
    /// negative. For example "12.5" gives 12.5, while "-3" or true gives null.
    /// </summary>
    static decimal? Balance(IDictionary<string, object> value) {
      var player = CommerceData.Object(value,"player");
      var gold = Alias(player,new[]{"gold","money"});
      decimal number;
      return gold == null || gold is bool ||
        !decimal.TryParse(Convert.ToString(gold,CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out number) || number < 0
        ? null : (decimal?)number;
    }
    // The server accepts either rail-specific numbers or the already-known
    // common order number.  Return each present, bounded identifier once.
    static string[] PaymentOrderIds(IDictionary<string, object> response) {
      var orders = CommerceData.Object(response,"orders");
      var ids = new[]{
        CommerceData.Text(CommerceData.Object(orders,"wechat"),"orderId"),
        CommerceData.Text(CommerceData.Object(orders,"alipay"),"orderId"),
        CommerceData.Text(response,"wechatOrderNum"),
        CommerceData.Text(response,"alipayOrderNum"),
        CommerceData.Text(response,"orderNum")
      };
      // Ids keep the order of the list above. Empty ids and ids longer than 128 characters are
      // dropped, and duplicates collapse, so a wechat orderId "A" that also appears as orderNum
      // "A" yields just ["A"].
      return ids.Where(id => id.Length > 0 && id.Length <= 128)
        .Distinct(StringComparer.Ordinal)
        .ToArray();
    }
    // A rail may have an orderId while its QR is still unavailable; that is
    // a pending state, not permission for another retail purchase.
    static bool HasPaymentQr(IDictionary<string, object> response) {
      var orders = CommerceData.Object(response,"orders");
      var qrs = new[]{
        CommerceData.Text(CommerceData.Object(orders,"wechat"),"qrCode"),
        CommerceData.Text(CommerceData.Object(orders,"alipay"),"qrCode"),
        CommerceData.Text(response,"wxpay"),
        CommerceData.Text(response,"alipay")
      };
      // Only rail QR fields count here; an order id on its own leaves this false.
      return qrs.Any(qr => qr.Length > 0);
    }
    /// <summary>
    /// Each lobby session gets its own books, and the weak table does not keep a session alive
    /// after its last other reference is gone.
    /// </summary>
    static readonly ConditionalWeakTable<FixedLobbySession,PassOrderBook> passOrderBooks =
      new ConditionalWeakTable<FixedLobbySession,PassOrderBook>();
    static readonly ConditionalWeakTable<FixedLobbySession,ReceiptBook> receiptBooks =
      new ConditionalWeakTable<FixedLobbySession,ReceiptBook>();
    static readonly ConditionalWeakTable<FixedLobbySession,RetailOrderBook> retailOrderBooks =
      new ConditionalWeakTable<FixedLobbySession,RetailOrderBook>();
    // Normalise the two legal backend shapes into rail-specific order ids.
    // A common order number is used only when the rail-specific id is absent.
    static IDictionary<string,object> PaymentChannels(
        IDictionary<string,object> response) {
      // Rail values win over flat fields. If orders.wechat lacks orderId but wechatOrderNum is
      // "W1", then wechat.orderId becomes "W1". With both of those absent it falls back to
      // orderNum, so both rails can share one id.
      var orders = CommerceData.Object(response,"orders");
      var result = new Dictionary<string,object>();
      foreach (var type in new[]{"wechat","alipay"}) {
        var rail = CommerceData.Object(orders,type);
        var id = CommerceData.Text(rail,"orderId");
        if (id.Length == 0)
          id = CommerceData.Text(response,type=="wechat"
            ? "wechatOrderNum" : "alipayOrderNum");
        if (id.Length == 0) id = CommerceData.Text(response,"orderNum");
        var qr = CommerceData.Text(rail,"qrCode");
        if (qr.Length == 0)
          qr = CommerceData.Text(response,type=="wechat" ? "wxpay" : "alipay");
        // Both keys are always written, possibly as empty strings, so readers never meet a missing
        // rail.
        result[type] = new Dictionary<string,object>{
          {"orderId",id},{"qrCode",qr}
        };
      }
      return result;
    }
    void RecordGiftOrder(IDictionary<string,object> response) {
      var orders = CommerceData.Object(response,"orders");
      var wechat = CommerceData.Object(orders,"wechat");
      var alipay = CommerceData.Object(orders,"alipay");
      DateTime expires;
      // Rejection cases: the price is not exactly 600 cents, the expiry is unparsable or already
      // past (read as UTC), either rail fails validation, or both rails carry the same order id.
      if (CommerceData.Number(response,"priceCents") != 600 ||
          !DateTime.TryParse(CommerceData.Text(response,"expiresAt"),CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,out expires) ||
          expires <= DateTime.UtcNow || !ValidGiftChannel(wechat) || !ValidGiftChannel(alipay) ||
          CommerceData.Text(wechat,"orderId") == CommerceData.Text(alipay,"orderId"))
        throw new NativeCommerceException(
          L.T("暂时无法确认结果，请先刷新原订单再重试"),200,true);
      var order = retailOrders.Record(session.Account.SessionKey,response,
        retailOrders.LastBalance,false,true);
      order.Title = L.T("首充礼包");
      order.Offer = "shop:firstGift";
      // The recorded expiry is only ever shortened to the server's expiresAt, never extended.
      if (expires < order.Expires) order.Expires = expires;
    }
    internal void UsePlayerCenter() {
      // The button becomes glyph-only, so the automation name below is what gives it an accessible
      // label.
      backToWorkspace.Content = LauncherGlyphs.Create("back",18,ElectronDesktopTheme.Ink);
      backToWorkspace.Template = LauncherGlyphs.QuietTemplate();
      backToWorkspace.Padding = new Thickness(8);
      backToWorkspace.ToolTip = L.T("玩家中心");
      AutomationProperties.SetName(backToWorkspace,L.T("玩家中心"));
    }
    sealed class RewardRow {
      public NativeCommerceSurface Owner;
      public IDictionary<string,object> Reward;
      public IDictionary<string,object> Pass;
      public string PassId, Season;
      public bool Final;
    }
    public sealed class RewardTile : ContentControl {
      public RewardTile() {
        // Content is rebuilt by the owning surface on every DataContext change, and a
        // non-RewardRow context clears it.
        DataContextChanged += (sender, e) => {
          var row = e.NewValue as RewardRow;
          Content = row == null ? null : row.Owner.RewardContent(row);
        };
      }
    }
    sealed class PreviewRow { public NativeCommerceSurface Owner; public IDictionary<string,object> Reward; }
    public sealed class PreviewTile : ContentControl {
      public PreviewTile() {
        DataContextChanged += (sender, e) => {
          var row = DataContext as PreviewRow;
          Content = row == null ? null : row.Owner.LevelRewardContent(row.Reward);
        };
      }
    }
    sealed class PassLevel {
      public int Level;
      public double Width, RowHeight;
      public RewardRow[][] Rows;
      public bool Current;
    }
    public sealed class PassLevelTile : ContentControl {
      public PassLevelTile() {
        DataContextChanged += (sender, e) => {
          var level = DataContext as PassLevel;
          if (level == null) { Content = null; return; }
          // The column width comes from the descriptor, so all tiles for one range share the
          // layout computed when it was built.
          Width = level.Width;
          var panel = new StackPanel();
          var head = Text(L.T("等级")+" "+level.Level,15);
          head.Height = 34; head.Margin = new Thickness(0); head.TextAlignment = TextAlignment.Center;
          head.Padding = new Thickness(0,4,0,0);
          head.Background = level.Current
            ? ModernControls.Brush("#24BDA05B")
            : ModernControls.Brush("#06131D");
          head.Foreground = level.Current
            ? ModernControls.Brush("#F0DBA9")
            : ModernControls.Brush("#A7B9BD");
          // The header is followed by one fixed-height band per reward row group, which keeps
          // bands lined up across neighbouring level columns.
          panel.Children.Add(head);
          foreach (var rows in level.Rows) {
            var line = new StackPanel {
              Orientation = Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Top,
              Margin = new Thickness(4,4,0,0)
            };
            foreach (var row in rows)
              line.Children.Add(new RewardTile { DataContext = row });
            // An empty group still gets its band, showing a dash, so row heights stay aligned.
            if (rows.Length == 0) line.Children.Add(Text("—",14));
            panel.Children.Add(new Border {
              Height = level.RowHeight,Child = line,
              Background = level.Current
                ? ModernControls.Brush("#16BDA05B") : Brushes.Transparent
            });
          }
          Content = panel;
        };
      }
    }
    /// <summary>
    /// Read-only IList over levels first through last, indexed by level minus first. With first=1
    /// and last=100, Count is 100 and AtLevel(100) reads index 99. Every mutator throws.
    /// </summary>
    sealed class PassColumnRange : System.Collections.IList {
      readonly int first,count;
      readonly Func<int,PassLevel> create;
      readonly Dictionary<int,PassLevel> cache=new Dictionary<int,PassLevel>();
      readonly Queue<int> order=new Queue<int>();
      public PassColumnRange(int first,int last,Func<int,PassLevel> create) {
        // The checked subtraction throws OverflowException rather than wrapping for extreme
        // bounds.
        this.first=first;count=checked(last-first+1);this.create=create;
      }
      public PassLevel AtLevel(int level) {
        return level>=first && level-first<count ? (PassLevel)this[level-first] : null;
      }
      public object this[int index] {
        get {
          if (index<0 || index>=count) throw new ArgumentOutOfRangeException();
          PassLevel descriptor;
          if (cache.TryGetValue(index,out descriptor)) return descriptor;
          descriptor=create(first+index);cache[index]=descriptor;order.Enqueue(index);
          // Eviction is first-created-first-out and does not track reads. The 513th distinct index
          // built drops the earliest one, which is rebuilt through create if asked for again.
          if (order.Count>512) cache.Remove(order.Dequeue());
          return descriptor;
        }
        set { throw new NotSupportedException(); }
      }
      public int Count { get { return count; } }
      public bool IsReadOnly { get { return true; } }
      public bool IsFixedSize { get { return true; } }
      public bool IsSynchronized { get { return false; } }
      public object SyncRoot { get { return this; } }
      public int IndexOf(object value) {
        var descriptor=value as PassLevel;
        // Matches by Level, not by reference, so a rebuilt descriptor for an evicted level still
        // reports the same index.
        return descriptor!=null && descriptor.Level>=first && descriptor.Level-first<count
          ? descriptor.Level-first : -1;
      }
      public bool Contains(object value) { return IndexOf(value)>=0; }
      public IEnumerator GetEnumerator() {
        // Enumerating or copying calls the indexer for every level, which builds descriptors and
        // can evict others from the cache.
        for (int i=0;i<count;i++) yield return this[i];
      }
      public void CopyTo(Array array,int index) {
        for (int i=0;i<count;i++) array.SetValue(this[i],index+i);
      }
      public int Add(object value) { throw new NotSupportedException(); }
      public void Clear() { throw new NotSupportedException(); }
      public void Insert(int index,object value) { throw new NotSupportedException(); }
      public void Remove(object value) { throw new NotSupportedException(); }
      public void RemoveAt(int index) { throw new NotSupportedException(); }
    }
    sealed class PassOrderView {
      public string Name, Tier, Purchase, Offer;
      public DateTime Expires;
      public int Levels;
    }
    sealed class Grant {
      public string Name,Remark,Art;
      public decimal Quantity;
      public bool Item;
    }
    abstract class SessionOrder {
      public string Owner,Title,Offer;
      public DateTime Expires;
      public string[] Ids;
      public IDictionary<string,object> Response;
      /// <summary>
      /// An order counts as pending only while State holds the exact initial string.
      /// </summary>
      public bool IsPending { get { return State=="PADDING"; } }
      public string State="PADDING";
      /// <summary>
      /// Set in UTC at construction; pruning measures age from this moment.
      /// </summary>
      public DateTime Created=DateTime.UtcNow;
    }
    sealed class OwnedPassOrder : SessionOrder { public PassOrderView Selection;
      public bool NeedsPayment; public decimal RemainingAmountCents,VoucherUsedAmountCents; }
    sealed class PassOrderResult {
      public IDictionary<string,object> Response; public string State,Message;
    }
    sealed partial class PassOrderBook {
      readonly List<OwnedPassOrder> orders=new List<OwnedPassOrder>();
      /// <summary>
      /// Maps each order to its single in-flight status query; an entry exists only while that
      /// query runs.
      /// </summary>
      readonly Dictionary<OwnedPassOrder,Task<PassOrderResult>> checks=
        new Dictionary<OwnedPassOrder,Task<PassOrderResult>>();
      bool creating;
      void Prune(DateTime now) {
        // Removes orders that are one day old or older, whether pending or not.
        orders.RemoveAll(order => now-order.Created>=TimeSpan.FromDays(1));
      }
      public OwnedPassOrder[] Recent(string owner) {
        Prune(DateTime.UtcNow);
        return orders.Where(order=>order.Owner==owner).ToArray();
      }
      public OwnedPassOrder[] Read(string owner) {
        return Recent(owner).Where(order=>order.IsPending).ToArray();
      }
      public bool Creating { get { return creating; } }
      public bool Checking { get { return checks.Count>0; } }
      // The server owns the request identity.  Keep only a bounded monitor;
      // do not expose deletion or try to override its automatic 24h timeout.
      public void Record(string owner,IDictionary<string,object> response,PassOrderView selection) {
        var channels=PaymentChannels(response);
        var ids=PaymentOrderIds(response);
        // A response with no usable order id is treated as an unconfirmed result and is never
        // stored.
        if (ids.Length==0)
          throw new NativeCommerceException(
            L.T("暂时无法确认结果，请先刷新原订单再重试"),200,true);
        Prune(DateTime.UtcNow);
        // SequenceEqual is order-sensitive, so the same ids in a different order count as a new
        // order.
        if (orders.Any(order=>order.IsPending && order.Owner==owner &&
          order.Ids.SequenceEqual(ids))) return;
        // At 16 stored orders, the earliest-added order that is not pending is dropped before the
        // new one is appended.
        if (orders.Count>=16) orders.Remove(orders.FirstOrDefault(order=>!order.IsPending));
        orders.Add(new OwnedPassOrder{
          Owner=owner,Expires=selection.Expires,
          Title=selection.Name ?? L.T("战令"),
          Offer=selection.Offer,Response=response,Ids=ids,
          Selection=selection,
          NeedsPayment=new[]{"wechat","alipay"}.Any(type=>
            CommerceData.Text(CommerceData.Object(channels,type),"qrCode").Length>0),
          RemainingAmountCents=OrderCents(response,"remainingAmountCents"),
          VoucherUsedAmountCents=OrderCents(response,"voucherUsedAmountCents")
        });
      }
    }
  }
}

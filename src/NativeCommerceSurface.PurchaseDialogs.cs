/*
 * Builds the store panel's purchase and coupon flows around shared state: passData, paymentClock
 * and the disposed flag. Level-bundle and coupon dialogs are opened with ShowPassEditor and
 * refreshed through passDialogUpdate. Confirming an order runs CreateOrder, which posts the order
 * and passes the server reply to PaymentCore. Coupon use writes a
 * journal file before the request and after the reply, and deletes it only after the server
 * accepts the settle call, so an interrupted redemption resumes the next time Coupon opens.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SelreRa {
    internal sealed partial class NativeCommerceSurface : UserControl, IDisposable {
        /// <summary>
        /// Builds a fixed 112×118 card for one reward. When "type" is "item" it shows itemName with
        /// a dimmed warehouse icon; otherwise it shows a localized currency label with a coin icon.
        /// </summary>
        private UIElement LevelRewardContent(IDictionary<string, object> reward) {
            bool item = CommerceData.Text(reward, "type") == "item";
            string name = item ? CommerceData.Text(reward, "itemName") : L.T("贝币");
            // If the chosen name is empty, itemCode is shown instead, so an item with no itemName
            // still has a label.
            if (name.Length == 0) name = CommerceData.Text(reward, "itemCode");
            string remark = CommerceData.Text(reward, "remark");
            // A remark longer than 600 characters is dropped entirely rather than cut. Shorter
            // remarks are still clipped on screen by MaxHeight 36 and the ellipsis, but appear in
            // full in the tooltip.
            if (remark.Length > 600) remark = "";
            var lines = new StackPanel();
            var meta = Text(L.T("等级") + " " + CommerceData.Number(reward, "level"), 12);
            meta.Margin = new Thickness(0);
            lines.Children.Add(meta);
            var icon = Art(item ? "warehouse" : "coin", 36);
            icon.Margin = new Thickness(0); icon.HorizontalAlignment = HorizontalAlignment.Center;
            if (item) icon.Opacity = .45; lines.Children.Add(icon);
            var itemText = Text(name + " ×" + CommerceData.Number(reward, "quantity"), 12);
            itemText.Margin = new Thickness(0); itemText.TextWrapping = TextWrapping.NoWrap;
            itemText.TextTrimming = TextTrimming.CharacterEllipsis;
            lines.Children.Add(itemText);
            if (remark.Length > 0) {
                var note = Text(remark, 14);
                note.Margin = new Thickness(0); note.MaxHeight = 36; note.Foreground = PassRewardStyle.RemarkInk;
                note.TextTrimming = TextTrimming.CharacterEllipsis; lines.Children.Add(note);
            }
            var card = new Border { Width = 112, Height = 118,
                Padding = new Thickness(8, 7, 8, 7), Margin = new Thickness(0, 0, 6, 0),
                Background = ElectronDesktopTheme.Room, BorderBrush = ElectronDesktopTheme.Line,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = lines,
                ToolTip = name + " ×" + CommerceData.Number(reward, "quantity") +
                    (remark.Length > 0 ? "\n" + remark : "") };
            // ToolTip was assigned a string just above, so the cast reads it back and screen
            // readers get the same "name ×quantity" text plus any remark.
            AutomationProperties.SetName(card, (string)card.ToolTip);
            return card;
        }
        /// <summary>
        /// Shows the level-bundle dialog. The values it displays and buys with live in closure
        /// locals that only passDialogUpdate writes, so every UpdatePassDialog call re-reads
        /// passData and re-decides whether buying is allowed.
        /// </summary>
        private Task LevelPurchase(string id) {
            var levelRewards = new StackPanel();
            var preview = Text("", 16); preview.Margin = new Thickness(0); preview.Foreground = ElectronDesktopTheme.Gold;
            levelRewards.Children.Add(preview);
            var levelNote = DesktopOverlay.Body(L.T("已解锁档位升级后可领取的奖励（支付后需手动领取）"));
            levelNote.Margin = new Thickness(0, 8, 0, 8); levelRewards.Children.Add(levelNote);
            var rewards = HorizontalList();
            rewards.Height = 138; rewards.Margin = new Thickness(0, 6, 0, 0);
            var template = new DataTemplate();
            // Each reward row is rendered by a PreviewTile created from this template.
            template.VisualTree = new FrameworkElementFactory(typeof(PreviewTile));
            rewards.ItemTemplate = template;
            var empty = Text(L.T("所选等级范围内暂无奖励"), 13);
            empty.TextAlignment = TextAlignment.Center;
            // The list and the empty message share one Grid cell; only the message's visibility
            // changes, and it overlays the list area.
            var stage = new Grid { Height = 138 };
            stage.Children.Add(rewards); stage.Children.Add(empty);
            levelRewards.Children.Add(stage);
            var cost = Text("", 22); cost.FontWeight = FontWeights.SemiBold; cost.Foreground = ElectronDesktopTheme.Gold;
            cost.Margin = new Thickness(0, 12, 0, 0);
            levelRewards.Children.Add(cost);
            var note = DesktopOverlay.Body(L.T("固定等级礼包，内含级数和价格以后台报价为准。"));
            note.Margin = new Thickness(0, 8, 0, 0);
            levelRewards.Children.Add(note);
            var notice = DesktopOverlay.Body("");
            notice.Margin = new Thickness(0, 8, 0, 0);
            levelRewards.Children.Add(notice);
            // Snapshot of what is on screen. The buy handler checks these values rather than
            // re-reading passData, so the order matches what the user saw.
            int shownLevels = 0; decimal shownPrice = 0; string shownProduct = "";
            IDictionary<string, object> shownOffer = null;
            // Buying needs a non-empty id, a positive level gap and a positive price. The product
            // id from nextLevel must equal the id this dialog opened for, and the current "level"
            // object must still Equals the captured one; for a plain dictionary that is reference
            // equality, so a replaced passData fails until the next update captures the new
            // object.
            Func<bool> valid = () => id.Length > 0 && shownLevels > 0
                && Equals(CommerceData.Object(passData, "level"), shownOffer)
                && shownPrice > 0 && shownProduct == id;
            var rowButtons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var cancel = Action("取消", () => { ClosePassEditor(); return Task.FromResult(false); }, false, false);
            rowButtons.Children.Add(cancel);
            var buy = Action("购买", async () => {
                // valid() is checked again at click time, because passData may change between the
                // last refresh and the click.
                if (!valid()) return;
                await ConfirmPurchase("levelProductId", id,
                    string.Format(CultureInfo.CurrentCulture,
                        L.T("通行证等级礼包×{0}"), shownLevels), shownPrice);
            }, true, false);
            rowButtons.Children.Add(buy);
            foreach (Button item in rowButtons.Children) item.MinWidth = 112;
            ShowPassEditor("pass-level",
                DesktopOverlay.Dialog(L.T("通行证等级礼包"), levelRewards, rowButtons, 620));
            // Example: level 12 with nextLevel 15 gives shownLevels 3. If nextLevel is 12 or
            // lower, the gap is 0, the title stays empty and buy is disabled.
            passDialogUpdate = () => {
                IDictionary<string, object> level = CommerceData.Object(passData, "level");
                IDictionary<string, object> nextLevel = CommerceData.Object(passData, "nextLevel");
                // Current and target levels come from the "level" object, while price, product id
                // and rewards come from the separate "nextLevel" object.
                int current = (int)CommerceData.Number(level, "level");
                int next = (int)CommerceData.Number(level, "nextLevel");
                shownLevels = next > current ? next - current : 0; shownOffer = level;
                shownPrice = CommerceData.Number(nextLevel, "priceCents");
                shownProduct = CommerceData.Text(nextLevel, "productId");
                // Rows that are not dictionaries, or that have a quantity of zero or less, are
                // left out, so they neither show nor count against the empty message.
                var shown = CommerceData.Rows(nextLevel, "rewards").OfType<IDictionary<string, object>>()
                    .Where(reward => CommerceData.Number(reward, "quantity") > 0).ToList();
                rewards.ItemsSource = shown;
                preview.Text = shownLevels > 0 ? string.Format(CultureInfo.CurrentCulture,
                    L.T("通行证等级礼包×{0}"), shownLevels) : "";
                cost.Text = L.T("合计 ") + OrderMoney(shownPrice);
                empty.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                bool available = valid();
                notice.Text = available ? "" : L.T("当前通行证等级不允许购买");
                buy.IsEnabled = available;
            };
            // Runs the update once straight away so the dialog never appears with blank price and
            // state.
            UpdatePassDialog();
            FocusCommerce(cancel);
            return Task.FromResult(false);
        }
        /// <summary>
        /// Second step of a purchase. It shows the title and price, and its create button calls
        /// CreateOrder with the same field, id and price.
        /// </summary>
        private async Task ConfirmPurchase(string field, string id, string title, decimal price) {
            var content = new StackPanel();
            content.Children.Add(Text(title, 16));
            var money = Text(OrderMoney(price), 22);
            money.Foreground = ElectronDesktopTheme.Gold; money.FontWeight = FontWeights.SemiBold;
            content.Children.Add(money);
            var actions = new WrapPanel { Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            var cancel = DismissPass("取消", false); actions.Children.Add(cancel);
            var buy = Action("创建订单", () => CreateOrder(field, id), true, false);
            actions.Children.Add(buy);
            ShowPassEditor("pass-order-confirm", DesktopOverlay.Dialog(L.T("确认订单"), content, actions, 480));
            FocusCommerce(cancel);
        }
        /// <summary>
        /// Same layout as ConfirmPurchase, but the button runs a caller-supplied callback.
        /// PaymentCore and CheckOrders call it with price 0 to make the user acknowledge a result
        /// before continuing.
        /// </summary>
        private Task ConfirmOffer(string title, decimal price, Func<Task> buy) {
            var content = new StackPanel();
            content.Children.Add(Text(title, 16));
            var money = Text(OrderMoney(price), 22);
            money.Foreground = ElectronDesktopTheme.Gold; money.FontWeight = FontWeights.SemiBold;
            content.Children.Add(money);
            var actions = new WrapPanel { Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            var cancel = DismissPass("取消", false);
            actions.Children.Add(cancel);
            actions.Children.Add(Action("创建订单", async () => await buy(), true, false));
            ShowPassEditor("pass-order-confirm",
                DesktopOverlay.Dialog(L.T("确认订单"), content, actions, 480));
            FocusCommerce(cancel);
            return Task.FromResult(false);
        }
        /// <summary>
        /// Creates an order without a confirmation dialog. An empty id does nothing. On the "pass"
        /// tab PassPurchaseReady gates the order; elsewhere RetailProductAvailable checks the field
        /// and id.
        /// </summary>
        private Task Purchase(string field, string id, string title, decimal price) {
            if (id.Length == 0) return Task.FromResult(false);
            if (tab == "pass") {
                if (!PassPurchaseReady()) return Task.FromResult(false);
                return CreateOrder(field, id);
            }
            if (!RetailProductAvailable(field, id)) return Task.FromResult(false);
            return CreateOrder(field, id);
        }
        /// <summary>
        /// If the id is the bundle's productId, only the bundle's canPurchase flag and a positive
        /// priceCents decide. Otherwise, because &amp;&amp; binds tighter than ||, the result is
        /// true for a pass whose productId matches and is not purchased, or for any pass whose
        /// levelProductId matches, purchased or not.
        /// </summary>
        private bool PassProductAvailable(string id) {
            IDictionary<string, object> bundle = CommerceData.Object(passData, "bundle");
            if (CommerceData.Text(bundle, "productId") == id) return
                CommerceData.Flag(bundle, "canPurchase") && CommerceData.Number(bundle, "priceCents") > 0;
            return CommerceData.Rows(passData, "passes").OfType<IDictionary<string, object>>()
                .Any(pass => CommerceData.Text(pass, "productId") == id
                    && !CommerceData.Flag(pass, "purchased")
                    || CommerceData.Text(pass, "levelProductId") == id);
        }
        private Task Payment(IDictionary<string, object> result, bool giftOrder = false) =>
            PaymentCore(result, giftOrder, false);
        /// <summary>
        /// A gift channel needs an orderId of 1–200 characters and a string qrCode that starts with
        /// the fixed prefix and is at most 180000 characters. 180000 base64 characters decode to at
        /// most 135000 bytes, which matches DecodeGiftImage's size cap.
        /// </summary>
        private static bool ValidGiftChannel(IDictionary<string, object> channel) {
            object image;
            string orderId = CommerceData.Text(channel, "orderId");
            return orderId.Length > 0 && orderId.Length <= 200
                && channel.TryGetValue("qrCode", out image) && image is string
                && ((string)image).StartsWith("iVBORw0KGgo", StringComparison.Ordinal)
                && ((string)image).Length <= 180000;
        }
        /// <summary>
        /// Convert.FromBase64String throws FormatException on malformed input. The 24-byte minimum
        /// exists because the size check below reads up to byte 23.
        /// </summary>
        private static BitmapSource DecodeGiftImage(string encoded) {
            byte[] data = Convert.FromBase64String(encoded);
            if (data.Length < 24 || data.Length > 135000) throw new
                InvalidDataException("Invalid gift QR image");
            uint width = 0, height = 0;
            // Reads two big-endian 32-bit values at offsets 16 and 20. For example, bytes 00 00 01
            // 00 give 256. Each must be between 1 and 2048 before the image is decoded.
            for (int i = 0; i < 4; i++) { width = width << 8 | data[16 + i];
                height = height << 8 | data[20 + i]; }
            if (width == 0 || height == 0 || width > 2048 || height > 2048)
                throw new InvalidDataException("Invalid gift QR dimensions");
            using (var stream = new MemoryStream(data, false)) {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes all bytes during EndInit, so disposing the stream afterwards is
                // fine. Freeze lets other threads use the bitmap.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = 240;
                image.StreamSource = stream; image.EndInit(); image.Freeze(); return image;
            }
        }
        /// <summary>
        /// Can be called more than once. Removing the stored handler stops the next
        /// StartPaymentClock from adding a second handler to the same clock.
        /// </summary>
        private void StopPaymentClock() {
            paymentClock.Stop();
            if (paymentTick != null) { paymentClock.Tick -= paymentTick; paymentTick = null; }
        }
        /// <summary>
        /// couponJournalPath wins when set. Otherwise the path is a per-account file next to the
        /// preferences file, e.g. account 42 gives "commerce-coupon-42.json". Invariant culture
        /// keeps the digits ASCII.
        /// </summary>
        private string CouponPath {
            get { return couponJournalPath ?? Path.Combine(
                Path.GetDirectoryName(Preferences.FilePath),
                "commerce-coupon-" + session.Account.AccountId.ToString(CultureInfo.InvariantCulture) + ".json"); }
        }
        private IDictionary<string, object> ReadCoupon() {
            // Missing is the normal "nothing pending" state; present-but-
            // corrupt is a hard stop, never silence.
            if (!File.Exists(CouponPath)) return null;
            // The 4096-byte cap is checked before the whole file is read. Invalid JSON throws from
            // the serializer, and valid JSON that is not an object becomes null through the
            // as-cast.
            if (new FileInfo(CouponPath).Length > 4096) throw new InvalidDataException(
                L.T("升级券请求记录无效。"));
            var parsed = new JavaScriptSerializer().DeserializeObject(
                File.ReadAllText(CouponPath)) as IDictionary<string, object>;
            // A record is accepted only if it belongs to the current SteamId, has a 32-character
            // requestId (the same length SubmitCoupon demands) and has a quantity of at least 1.
            if (parsed == null || CommerceData.Text(parsed, "steam") != session.Account.SteamId ||
                    CommerceData.Text(parsed, "requestId").Length != 32 ||
                    CommerceData.Number(parsed, "quantity") < 1) throw new InvalidDataException(
                L.T("升级券请求记录无效。"));
            return parsed;
        }
        /// <summary>
        /// Writes the whole record to a ".new" file first, then swaps it in with File.Replace or
        /// File.Move, so an interrupted write leaves the previous record in place. The UTF-8 output
        /// has no byte-order mark.
        /// </summary>
        private void SaveCoupon(IDictionary<string, object> record) {
            Directory.CreateDirectory(Path.GetDirectoryName(CouponPath));
            var temp = CouponPath + ".new";
            File.WriteAllText(temp, new JavaScriptSerializer().Serialize(record),
                new UTF8Encoding(false));
            if (File.Exists(CouponPath)) File.Replace(temp, CouponPath, null);
            else File.Move(temp, CouponPath);
        }
        /// <summary>
        /// A journal record takes priority over starting a new redemption. A settled record shows
        /// the receipt to acknowledge; an unsettled one offers a retry that resends the same
        /// record, including its original requestId. A corrupt record throws from ReadCoupon before
        /// any dialog opens.
        /// </summary>
        private Task Coupon() {
            IDictionary<string, object> pendingCoupon = ReadCoupon();
            if (pendingCoupon != null) {
                if (CommerceData.Flag(pendingCoupon, "settled")) CouponReceipt(pendingCoupon);
                else ShowDialog(L.T("待确认的升级券请求"), Text(CommerceData.Text(pendingCoupon, "season")
                    + " · " + CommerceData.Number(pendingCoupon, "quantity") + " " + L.T("张升级券"), 18),
                    () => SubmitCoupon(pendingCoupon), "重试本次使用", true, null);
                return Task.FromResult(false);
            }
            if (!PassPurchaseReady()) return Task.FromResult(false);
            // Season, limit and stock are captured when the dialog opens. update closes the dialog
            // if any of them changes, so a quantity chosen against old numbers cannot be
            // submitted.
            string selectedSeason = season;
            int limit = CouponLimit();
            if (limit <= 0 || !CommerceData.Flag(CommerceData.Object(passData, "levelCoupon"), "canUse"))
                return Task.FromResult(false);
            bool confirmed = false, updating = false;
            decimal stock = CommerceData.Number(CommerceData.Object(passData, "levelCoupon"), "quantity");
            var content = new StackPanel();
            content.Children.Add(DesktopOverlay.Body(
                L.T("每张升1级并清零零头经验，无需付费资格，不可装备。")));
            var inputRow = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) };
            var input = new TextBox { Text = "1", Tag = "coupon-quantity", Style = ElectronDesktopTheme.Style("DialogInput"), MaxLength = 3, Width = 100,
                FontSize = 18, TextAlignment = TextAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
            AutomationProperties.SetName(input, L.T("使用升级券"));
            Action update = null;
            // The step buttons only rewrite the text. TextChanged then runs update, which
            // re-normalizes the value and the enabled states.
            var minus = Action("−", () => { input.Text = DesktopWindow.TextValue(input.Text, 1, limit, 1) - 1 + ""; return Task.FromResult(true); }, false);
            minus.Tag = "coupon-decrease"; AutomationProperties.SetName(minus, L.T("减少数量"));
            var plus = Action("+", () => { input.Text = DesktopWindow.TextValue(input.Text, 1, limit, 0) + 1 + ""; return Task.FromResult(true); }, false);
            plus.Tag = "coupon-increase"; AutomationProperties.SetName(plus, L.T("增加数量"));
            foreach (Button b in new[] { minus, plus }) {
                b.Width = 44; b.MinHeight = 38; b.Padding = new Thickness(0); b.Margin = new Thickness(0);
            }
            inputRow.Children.Add(minus); inputRow.Children.Add(input); inputRow.Children.Add(plus);
            content.Children.Add(inputRow);
            var reason = DesktopOverlay.Body(""); reason.Margin = new Thickness(0, 16, 0, 0); content.Children.Add(reason);
            Func<bool> valid = () => DesktopWindow.TextValue(input.Text, 1, limit, 0) > 0 && confirmed;
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            // Each click builds a new record with a fresh requestId and settled set to false, and
            // writes it to the journal before SubmitCoupon sends it.
            var accept = Action("使用升级券", () => { var record = new Dictionary<string, object>{ { "steam", session.Account.SteamId },
                { "season", selectedSeason }, { "requestId", CommerceData.HexRandom(16) },
                { "quantity", DesktopWindow.TextValue(input.Text, 1, limit, 0) }, { "settled", false } }; SaveCoupon(record); ClosePassEditor(); return SubmitCoupon(record); }, true, false);
            accept.Tag = "coupon-confirm";
            buttons.Children.Add(Action("取消", () => { ClosePassEditor(); return Task.FromResult(false); }, false, false));
            buttons.Children.Add(accept);
            foreach (Button button in buttons.Children) button.MinWidth = 112;
            update = () => {
                if (selectedSeason != season || CouponLimit() != limit
                        || stock != CommerceData.Number(CommerceData.Object(passData, "levelCoupon"), "quantity")) {
                    ClosePassEditor(); return;
                }
                int quantity = DesktopWindow.TextValue(input.Text, 1, limit, 0);
                bool ok = quantity > 0;
                // Setting input.Text raises TextChanged, which calls update again. The updating
                // flag stops that nested call from rewriting the text a second time.
                if (!updating && input.Text != quantity.ToString(CultureInfo.InvariantCulture)) {
                    updating = true; input.Text = quantity.ToString(CultureInfo.InvariantCulture); updating = false;
                }
                reason.Text = UseErrorMessage(CommerceData.Text(CommerceData.Object(
                        passData, "levelCoupon"), "unavailableReason"), null) + (ok ? ""
                    : " " + L.T("要使用的升级券数量无效。"));
                input.TextAlignment = TextAlignment.Center;
                input.FontSize = 18; input.FontWeight = FontWeights.Normal;
                // Minus is enabled only above 1 and plus only below limit, so the step buttons
                // keep the value within 1..limit.
                minus.IsEnabled = ok && quantity > 1; plus.IsEnabled = ok && quantity < limit;
                accept.IsEnabled = ok;
                accept.ToolTip = input.Text;
            };
            // Typing refreshes the dialog on every change, on top of the passDialogUpdate
            // refreshes driven by passData.
            input.TextChanged += (sender, args) => update();
            ShowPassEditor("pass-coupon", DesktopOverlay.Dialog(L.T("战令升级券"), content, buttons, 520));
            passDialogUpdate = update;
            UpdatePassDialog();
            FocusCommerce(input); input.SelectAll();
            return Task.FromResult(false);
        }
        /// <summary>
        /// Takes the smallest (maxLevel - level) across passes, or 0 if there are none, then caps
        /// it by coupon stock and by 100 and floors it at 0. Example: gaps 20 and 5 with stock 8
        /// give min(5, 8) = 5.
        /// </summary>
        private int CouponLimit() { decimal selectedLimit = CommerceData.Rows(passData, "passes")
            .OfType<IDictionary<string, object>>().Select(pass => CommerceData.Number(pass, "maxLevel") -
                CommerceData.Number(pass, "level")).DefaultIfEmpty(0).Min();
            return (int)Math.Max(0, Math.Min(100, Math.Min(selectedLimit,
                CommerceData.Number(CommerceData.Object(passData, "levelCoupon"), "quantity")))); }
        /// <summary>
        /// Empty or non-digit text gives "". A value too large for int also fails TryParse and
        /// gives "". Otherwise the value is clamped to limit, with no lower bound, so "0" stays
        /// "0".
        /// </summary>
        private static string NormalizeCouponQuantity(string value, int limit) {
            if (value.Length == 0) return ""; int parsed;
            if (!Regex.IsMatch(value, "\\A[0-9]+\\z") || !int.TryParse(value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out parsed)) return "";
            return Math.Min(parsed, limit).ToString(CultureInfo.InvariantCulture);
        }
        private void CouponReceipt(IDictionary<string, object> record) {
            ShowDialog(L.T("升级券请求已确认"), Text(CommerceData.Text(record, "season") + " · " + L.T("使用") + " " + CommerceData.Number(record, "quantity") + " " + L.T("张升级券"), 18),
                () => AcknowledgeCoupon(record), "确认", true, null);
        }
        /// <summary>
        /// Runs only once because of the disposed flag. The generation counters are bumped, clocks
        /// are stopped and handlers detached, and lifetime is cancelled before it is disposed.
        /// </summary>
        public void Dispose() {
            if (disposed) return; disposed = true;
            generation++; taskGeneration++; StopStorefront();
            if (voucherInput != null) voucherInput.TextChanged -= StoreVoucherChanged;
            ReleaseReceipts(); ClosePassOverlay(); passClock.Stop(); membershipClock.Stop();
            penaltyClock.Stop();
            if (voucherInput != null) voucherInput.TextChanged -= StoreVoucherChanged;
            passActions.Clear(); StopPaymentClock(); lifetime.Cancel(); lifetime.Dispose();
        }
        /// <summary>
        /// Returns 0 for a missing, null, string, bool, unparseable, negative or above-maximum
        /// value, and otherwise floors it. Examples: 12.9 becomes 12, while the string "12" becomes
        /// 0 because strings are rejected before parsing.
        /// </summary>
        private static decimal ServerNumber(IDictionary<string, object> data, string key,
            decimal maximum = 1000000000000m) {
            object value; decimal number;
            return data == null || !data.TryGetValue(key, out value) || value == null || value is string
                || value is bool || !decimal.TryParse(Convert.ToString(value,
                    CultureInfo.InvariantCulture), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out number) || number < 0 || number > maximum
                ? 0 : Math.Floor(number);
        }
        /// <summary>
        /// Returns -1 for a missing, unreadable, negative, over-limit or fractional amount.
        /// Examples: 1999 stays 1999, and 19.5 becomes -1.
        /// </summary>
        private static decimal OrderCents(IDictionary<string, object> data, string key) {
            object value; decimal number;
            if (data == null || !data.TryGetValue(key, out value) || value == null || value is string
                    || value is bool || !decimal.TryParse(Convert.ToString(value,
                        CultureInfo.InvariantCulture), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out number))
                // A missing or unreadable price must never render as 0.00.
                return -1;
            return number < 0 || number > 1000000000000m || number != decimal.Floor(number)
                ? -1 : number;
        }
        /// <summary>
        /// Negative input, including the -1 from OrderCents, shows a dash. Otherwise decimal
        /// division formats 1999 as "CNY 19.99".
        /// </summary>
        private static string OrderMoney(decimal cents) {
            return !(cents < 0) ? "CNY " + (cents / 100).ToString("0.00",
                CultureInfo.InvariantCulture) : "—";
        }
    }
}

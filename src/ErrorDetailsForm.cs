/*
 * Holds three borderless ChromeForm windows: an error-details window, a small modal alert, and a
 * reader for workshop notes. The error window and the reader show text in a NotesDocument. The
 * document raises CopyRequested and LinkRequested. The form handles these by writing to the
 * clipboard or opening the link, then paints a short feedback string. Any exception from copying
 * or opening is reported through BorderlessAlert.ShowError. The reader lays itself out in fixed
 * 760×650 design coordinates and multiplies every bound, font and paint call by one scale factor.
 * RenderDocument in both windows draws the document's text into a caller's bitmap at the editor's
 * client position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SelreRa
{
    /// <summary>Secondary error window. It fills its own bounds, so a display-scaling mismatch cannot place a modal outside the visible work area.</summary>
    public sealed class ErrorDetailsForm : ChromeForm
    {
        /// <summary>
        /// When a handler is attached, copied text goes to it instead of the clipboard.
        /// </summary>
        public event Action<string> CopyRequested;
        private readonly NotesDocument document;
        private readonly ArtButton close = new ArtButton(), copy = new ArtButton { Primary = true };
        private readonly Font buttonFont = new Font(Theme.FontName, 12f, FontStyle.Regular, GraphicsUnit.Pixel);
        /// <summary>
        /// Stays empty until a copy succeeds, then is painted to the right of the copy button.
        /// </summary>
        private string feedback = "";
        public ErrorDetailsForm(string message) {
            Text = L.T("错误详情");
            KeyPreview = true;
            // The window is clamped to the primary work area minus a 24 px margin. A 700×500 area
            // gives 676×476. Because MinimumSize is set first, it stays at least 608×420.
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            MinimumSize = new Size(608, 420);
            Size = new Size(Math.Min(760, area.Width - 24),Math.Min(540, area.Height - 24));
            // The whole message becomes one run, so CopyAll copies all of it.
            document = new NotesDocument(new List<NoticeRun> { new NoticeRun { Text = L.T(message) } });
            document.AccessibleName = document.ContentAccessibleName = L.T("完整错误信息");
            Controls.AddRange(new Control[] { close, copy, document });
            close.Text = "×"; close.AccessibleName = L.T("关闭"); close.Font = buttonFont;
            close.Click += delegate { Close(); };
            copy.Text = L.T("复制全文"); copy.AccessibleName = copy.Text; copy.Font = buttonFont;
            copy.Click += delegate { document.CopyAll(); };
            // The feedback is set only after the copy succeeds. On failure the alert shows the
            // exception message and the feedback keeps its old value.
            document.CopyRequested += text => { try { if (CopyRequested != null) CopyRequested(text); else Clipboard.SetText(text); feedback = "已复制到剪贴板"; Invalidate(); } catch (Exception copyError) { BorderlessAlert.ShowError(copyError.Message); } };
            document.TabIndex = 0; copy.TabIndex = 1; close.TabIndex = 2;
            // Setting Size above fires OnResize before document exists. LayoutDetails returns
            // early on a null document, so this call does the first real layout.
            LayoutDetails();
        }
        private void LayoutDetails() {
            if (document == null || WindowState == FormWindowState.Minimized || ClientSize.Width <= 0) return;
            close.SetBounds(ClientSize.Width - 68, 20, 40, 30);
            // The document takes the height between the 130 px header and an 84 px footer, but
            // never less than 80. For example, a client height of 500 gives 286.
            document.SetBounds(28, 130, ClientSize.Width - 56, Math.Max(80,ClientSize.Height - 214));
            copy.SetBounds(28, ClientSize.Height - 64, 170, 40);
        }
        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutDetails(); }
        protected override void OnShown(EventArgs e) { base.OnShown(e); document.FocusText(); }
        /// <summary>
        /// KeyPreview lets Escape close the window even while the document has focus.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e){ if(e.KeyCode==Keys.Escape){Close();e.Handled=true;} base.OnKeyDown(e); }
        /// <summary>
        /// The feedback starts at x=220, just past the copy button, which spans 28 to 198.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); e.Graphics.TextRenderingHint=System.Drawing.Text.TextRenderingHint.ClearTypeGridFit; Theme.TextAt(e.Graphics,"错误详情",24f,Theme.Text,new RectangleF(28,25,ClientSize.Width-110,42),true,true,false); Theme.TextAt(e.Graphics,"详细信息可选择、复制，或导出日志提供给开发者。",12f,Theme.Muted,new RectangleF(28,80,ClientSize.Width-56,42),false,true,false); Theme.TextAt(e.Graphics,feedback,12f,Theme.Muted,new RectangleF(220,ClientSize.Height-53,ClientSize.Width-248,28),false,true,false); }
        /// <summary>
        /// The editor's screen position is turned into this form's client coordinates before
        /// rendering.
        /// </summary>
        public void RenderDocument(Bitmap bitmap) { document.RenderText(bitmap, PointToClient(document.EditorScreenLocation)); }
        /// <summary>
        /// The buttons only borrow buttonFont, so the form disposes it.
        /// </summary>
        protected override void Dispose(bool disposing) { base.Dispose(disposing); if (disposing) buttonFont.Dispose(); }
    }

    /// <summary>
    /// A fixed 520×240 modal. ShowError opens it with no owner, and ShowMessage opens it over the
    /// given owner. Both dispose it when it closes.
    /// </summary>
    public sealed class BorderlessAlert : ChromeForm
    {
        private BorderlessAlert(string text) { message=text; this.Size = new System.Drawing.Size(520, 240); Text="SelreRa";
            ArtButton ok=new ArtButton{Text=L.T("知道了"),Primary=true,Location=new Point(355,167),Size=new Size(135,44)};ok.Click+=delegate{Close();};Controls.Add(ok);AcceptButton=null; }
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e);Theme.TextAt(e.Graphics,"SelreRa",20f,Theme.Gold,new RectangleF(30,25,460,35),true,true,false);Theme.TextAt(e.Graphics,message,13f,Theme.Text,new RectangleF(30,77,460,82),false,true,false); }
        public static void ShowError(string text) { using(BorderlessAlert alert=new BorderlessAlert(text)) alert.ShowDialog(); }
        public static void ShowMessage(IWin32Window owner, string text) { using(BorderlessAlert alert=new BorderlessAlert(text)) alert.ShowDialog(owner); }
        private readonly string message;
    }
    /// <summary>
    /// The "×" close button uses a 20 px design font, and every other control uses 12 px.
    /// </summary>
    public sealed class NotesReader : ChromeForm
    {
        private readonly NotesResult result;
        private readonly NotesDocument document;
        private readonly ArtButton close = new ArtButton { Text = "×" };
        private readonly ArtButton workshop = new ArtButton { Text = L.T("工坊原文  ↗") };
        private readonly ArtButton history = new ArtButton { Text = L.T("历史改动  ↗") };
        private readonly ArtButton copy = new ArtButton { Text = L.T("复制全文") };
        /// <summary>
        /// Ratio of the current client size to the 760×650 design. Bounds, fonts and painting all
        /// multiply by it.
        /// </summary>
        private float unit = 1f;
        private string feedback = "";
        /// <summary>
        /// Fonts created by Set, one per control. They are owned here and disposed when replaced or
        /// when the form is disposed.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Control, Font> fonts = new System.Collections.Generic.Dictionary<Control, Font>();
        public NotesReader(NotesResult notes)
        {
            result = notes; Text = L.T("SelreRa 公告与说明"); this.Size = new System.Drawing.Size(760, 650);KeyPreview=true;
            // The scale is the smallest of the DPI ratio and the two work-area ratios. At 144 DPI
            // on a 1366×728 area, the ratios are 1.5, 1342/760≈1.77 and 704/650≈1.08, giving about
            // 823×704.
            Rectangle area=Screen.PrimaryScreen.WorkingArea; float dpi=0; using(Graphics measure=this.CreateGraphics())dpi=measure.DpiX/96f; float fit=Math.Min(dpi,Math.Min((area.Width-24)/760f,(area.Height-24)/650f));this.Size=new System.Drawing.Size((int)(760*fit),(int)(650*fit));
            close.Click += delegate { Close(); };
            workshop.Click += delegate { Open(Game.WorkshopPage); };
            history.Click += delegate { Open("https://steamcommunity.com/sharedfiles/filedetails/changelog/3013669896"); };
            this.Controls.Add(close); this.Controls.Add(workshop); this.Controls.Add(history); this.Controls.Add(copy);
            document = new NotesDocument(result);
            this.Controls.Add(document);
            document.LinkRequested += Open;
            document.CopyRequested += Copy;
            copy.Click += delegate { document.CopyAll(); };
            LayoutReader();
        }
        private void Open(string uri) { try { Steam.Open(uri); } catch (Exception error) { BorderlessAlert.ShowError(error.Message); } }
        /// <summary>
        /// Clipboard.SetText throws on an empty string, so empty text skips the clipboard.
        /// </summary>
        private void Copy(string text) { try { if(text!="") Clipboard.SetText(text);feedback="已复制到剪贴板";Invalidate(); } catch (Exception error) { BorderlessAlert.ShowError("暂时无法复制：" + error.Message); } }
        /// <summary>
        /// Scales design coordinates. At unit 1.5, the close button's (690,20,40,30) becomes
        /// (1035,30,60,45).
        /// </summary>
        private void Set(Control control, int x, int y, int w, int h) {
            control.SetBounds((int)(x * unit), (int)(y * unit), (int)(w * unit), (int)(h * unit));
            var target = control == close ? 20f : 12f;
            Font existing;
            // A font of the same size is reused, so repeated resizes do not create new fonts.
            if (fonts.TryGetValue(control, out existing) && Math.Abs(existing.Size - target * unit) < 0.01f) return;
            Font font = new System.Drawing.Font(Theme.FontName, target * unit, FontStyle.Regular, GraphicsUnit.Pixel);
            control.Font = font;
            fonts[control] = font;
            // The old font is disposed only after the control holds the new one.
            if (existing != null) existing.Dispose();
        }
        private void LayoutReader() {
            if (WindowState == FormWindowState.Minimized || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            // Taking the smaller ratio keeps the layout inside both dimensions. A 1140×650 client
            // gives min(1.5, 1) = 1.
            unit = Math.Min(ClientSize.Width / 760f, ClientSize.Height / 650f);
            Set(close, 690, 20, 40, 30); Set(workshop, 35, 586, 150, 40); Set(history, 199, 586, 150, 40); Set(copy, 363, 586, 150, 40);
            // The document is null during construction-time resizes and is laid out once it
            // exists.
            if (document != null) { Set(document, 35, 129, 690, 438); document.Unit = unit; }
            Invalidate();
        }
        protected override void OnResize(EventArgs e) { base.OnResize(e); if (fonts != null && close != null) LayoutReader(); }
        protected override void OnShown(EventArgs e) { base.OnShown(e); document.FocusText(); }
        protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); base.OnKeyDown(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            // After this transform, every coordinate below is in 760×650 design units.
            base.OnPaint(e); Graphics g = e.Graphics; g.ScaleTransform(unit,unit);
            Theme.TextAt(g, "公告与公开说明", 24, Theme.Text, new RectangleF(35, 29, 627, 42), true, true, false);
            WorkshopNotes w = result == null ? null : result.Notes;
            string meta = w == null ? "Steam 创意工坊 · 暂无可用内容" : "Steam 创意工坊 · 工坊更新 " + WorkshopNotes.LocalDate(w.UpdatedUnix).ToString("yyyy.MM.dd HH:mm");
            Theme.TextAt(g, meta, 11, Theme.Muted, new RectangleF(37, 79, 675, 22), false, true, false);
            // Offline results get a prefix with the time they were last checked.
            string hint = "点击链接打开 · 选中文字 Ctrl+C · Ctrl+Shift+C 复制链接"; if(w!=null&&result.Offline)hint="离线缓存（"+WorkshopNotes.LocalDate(w.CheckedUnix).ToString("MM.dd HH:mm")+"） · "+hint;
            Theme.TextAt(g, hint, 10, Theme.Muted, new RectangleF(37, 103, 675, 20), false, true, false);
            // Copy feedback, once set, replaces the sync time.
            Theme.TextAt(g, feedback!="" ? feedback : w == null ? "" : "同步于 " + WorkshopNotes.LocalDate(w.CheckedUnix).ToString("MM.dd HH:mm"), 10, Theme.Muted, new RectangleF(538, 597, 187, 25), false, true, false);
        }
        public void RenderDocument(Bitmap bitmap) { document.RenderText(bitmap, PointToClient(document.EditorScreenLocation)); }
        /// <summary>
        /// Disposes every font Set created. The controls only hold references to them.
        /// </summary>
        protected override void Dispose(bool disposing) { base.Dispose(disposing); if (disposing) { foreach (Font font in fonts.Values) font.Dispose(); fonts.Clear(); } }
    }

}

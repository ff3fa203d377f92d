/*
 * Shows a scalable diagnostics window that drives an upload controller and mirrors its state.
 * Buttons start, cancel or follow up an upload. The view re-reads Busy, Progress, Result, Reports
 * and RetryUtc on every controller Changed event and on a one-second timer. Layout uses a 760×650
 * design space: LayoutPanel derives a scale unit from the client size, Place scales control bounds
 * and fonts by it, and OnPaint applies the same unit as a graphics transform so painted cards line
 * up with the text boxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace SelreRa
{
public sealed class DiagnosticPanel : ChromeForm
{
 readonly DiagnosticUploadController controller;
 readonly ArtButton close = new ArtButton();
 readonly ArtButton upload = new ArtButton { Primary = true };
 readonly ArtButton cancel = new ArtButton();
 readonly ArtButton copy = new ArtButton();
 readonly ArtButton export = new ArtButton();
 readonly TextBox description = new TextBox { Multiline = true, MaxLength = 1000, BorderStyle = BorderStyle.None };
 readonly TextBox contact = new TextBox { MaxLength = 64, BorderStyle = BorderStyle.None };
 /// <summary>
 /// Fonts this panel created, per control, so Place can reuse one or dispose it when the scale
 /// changes.
 /// </summary>
 readonly Dictionary<Control, Font> fonts = new Dictionary<Control, Font>();
 /// <summary>
 /// Ticks refresh the view each second, so the retry countdown and the upload button follow
 /// RetryUtc even when the controller raises no event.
 /// </summary>
 readonly Timer timer = new Timer();
 /// <summary>
 /// Scale factor from design coordinates to pixels; it starts at 1 so handlers that run before the
 /// first layout use design sizes.
 /// </summary>
 float unit = 1;
 /// <summary>
 /// Blocks a second export while ExportRequested is still running, for example from a click handled
 /// inside a nested message loop.
 /// </summary>
 bool exporting;
 public event Action ExportRequested;
 public event Action UploadPreparing;
 public event Action<string> CopyRequested;
 /// <summary>
 /// Only chooses which explanatory line OnPaint draws.
 /// </summary>
 internal bool AutoDiagnostics = true;
 /// <summary>
 /// The outcome of the last export, shown in place of the upload message until the next upload
 /// starts; noticeFailed draws it in the error colour.
 /// </summary>
 string notice;
 bool noticeFailed;
 public DiagnosticPanel(DiagnosticUploadController uploadController)
 {
  controller=uploadController; Size=new Size(760,650); MinimumSize=new Size(608,520); Text=L.T("日志与诊断");
  foreach(var control in new Control[]{close,upload,cancel,copy,export,description,contact})Controls.Add(control);
  description.BackColor=contact.BackColor=Theme.Card; description.ForeColor=contact.ForeColor=Theme.Text;
  description.AccessibleName=L.T("问题描述（选填）"); contact.AccessibleName=L.T("联系方式（选填）");
  // UploadPreparing is raised before the upload starts. The upload is tagged manual and carries
  // the description and contact text. With no controller the button does nothing.
  close.Click+=delegate{Close();}; upload.Click+=async delegate{if(controller!=null){notice=null;if(UploadPreparing!=null)UploadPreparing();await controller.UploadAsync("manual",description.Text,contact.Text);}};
  cancel.Click+=delegate{if(controller!=null)controller.Cancel();};
  // A copy failure is logged instead of escaping the click handler. A CopyRequested listener
  // replaces the clipboard fallback.
  copy.Click+=delegate{var code=LatestCode;try{if(CopyRequested!=null)CopyRequested(code);else Clipboard.SetText(code);}catch(Exception error){Log.Error("diagnostics","copy_failed","Unable to copy report code.",error);}};
  export.Click+=delegate{if(!exporting&&ExportRequested!=null){exporting=true;try{ExportRequested();}finally{exporting=false;}}};
  if(controller!=null)controller.Changed+=RefreshView;
  L.Changed+=LanguageChanged;
  // This is the Windows Forms timer, so Tick runs on the UI thread.
  timer.Interval=1000;timer.Tick+=delegate{RefreshView();};timer.Start();
  // The top 70 design pixels, scaled by unit, act as a title bar for dragging.
  MouseDown+=delegate(object sender,MouseEventArgs e){if(e.Y<70f*unit)NativeWindowHelper.Drag(this);};
  RefreshView();LayoutPanel();
 }
 /// <summary>
 /// A successful current result takes priority, then the first stored report. An empty string
 /// disables Copy and makes OnPaint draw dashes.
 /// </summary>
 string LatestCode { get {
  if(controller==null)return "";
  if(controller.Result!=null&&controller.Result.Success)return controller.Result.Code;
  return controller.Reports.Count>0?controller.Reports[0].Code:"";
 } }
 void LanguageChanged(object sender,EventArgs e) { Text=L.T("日志与诊断");RefreshView(); }
 void RefreshView()
 {
  if(IsDisposed)return;
  // Controller events may arrive on another thread, so the call is marshalled with BeginInvoke. It
  // is dropped if no window handle exists yet.
  if(InvokeRequired) { if(IsHandleCreated)BeginInvoke(new Action(RefreshView));return; }
  var busy=controller!=null&&controller.Busy;
  close.Text="×";upload.Text=L.T(controller!=null&&controller.Result!=null&&!controller.Result.Success&&controller.Result.CanRetry?"重试上传":"上传诊断");
  // Upload stays disabled while busy, before RetryUtc, and after a failure that is neither
  // cancelled nor retryable.
  upload.Enabled=controller!=null&&!busy&&DateTime.UtcNow>=controller.RetryUtc&&(controller.Result==null||controller.Result.Success||controller.Result.Cancelled||controller.Result.CanRetry);
  description.Enabled=contact.Enabled=!busy;cancel.Text=L.T("取消上传");cancel.Visible=busy;copy.Text=L.T("复制报告码");copy.Enabled=LatestCode.Length>0;export.Text=L.T("导出日志");Invalidate();
 }
 /// <summary>
 /// For example, with unit 0.8 the close button at 692,20 lands at 553,16 and gets a 16 px font (20
 /// × 0.8).
 /// </summary>
 void Place(Control control,int x,int y,int width,int height)
 {
  control.SetBounds((int)(x*unit),(int)(y*unit),(int)(width*unit),(int)(height*unit));
  Font current;fonts.TryGetValue(control,out current);
  float size=(control==close?20:12)*unit;
  // A font is rebuilt only when its size changes by 0.01 px or more. The old font is disposed
  // after the new one is assigned, so the control never holds a disposed font.
  if(current!=null&&Math.Abs(current.Size-size)<0.01)return;
  Font replacement=new Font(Theme.FontName,size,FontStyle.Regular,GraphicsUnit.Pixel);
  control.Font=replacement;fonts[control]=replacement;if(current!=null)current.Dispose();
 }
 void LayoutPanel()
 {
  // Minimized or zero-sized clients are skipped, so unit never becomes zero.
  if(fonts==null||WindowState==FormWindowState.Minimized||ClientSize.Width<=0||ClientSize.Height<=0)return;
  // The smaller ratio keeps the aspect ratio. A 608×520 client gives 0.8. A 1000×650 client gives
  // min(1.316, 1) = 1.
  unit=Math.Min(ClientSize.Width/760f,ClientSize.Height/650f);
  Place(close,692,20,40,30);Place(description,42,198,676,69);Place(contact,42,314,676,26);Place(upload,28,577,175,44);Place(cancel,216,577,155,44);Place(export,389,577,170,44);Place(copy,573,577,159,44);Invalidate();
 }
 protected override void OnResize(EventArgs e) { base.OnResize(e);if(description!=null)LayoutPanel(); }
 protected override void OnPaint(PaintEventArgs e)
 {
  // All design coordinates below are scaled by unit, matching the bounds set by Place.
  base.OnPaint(e);var g=e.Graphics;g.ScaleTransform(unit,unit);
  Theme.TextAt(g,"日志与诊断",24,Theme.Text,new RectangleF(28,26,600,40),true,true,false);
  Theme.TextAt(g,"上传启动器日志、系统和客户端环境；不含密码或账号名。保留 30 天。",12,Theme.Muted,new RectangleF(28,82,704,49),false,true,false);
  Theme.TextAt(g,AutoDiagnostics?"启动失败会自动上传一次；问题描述和联系方式仅在手动上传时填写。":"出现问题时可手动上传脱敏日志。",11,Theme.Muted,new RectangleF(28,132,704,35),false,true,false);
  Theme.TextAt(g,"问题描述（选填）",12,Theme.Text,new RectangleF(28,172,704,22),false,true,false);
  Theme.CardBox(g,new RectangleF(28,196,704,79),Theme.Card,10);
  Theme.TextAt(g,"联系方式（选填）",12,Theme.Text,new RectangleF(28,285,704,22),false,true,false);
  Theme.CardBox(g,new RectangleF(28,310,704,38),Theme.Card,10);
  Theme.CardBox(g,new RectangleF(28,366,704,188),Theme.Card,12);
  var result=controller==null?null:controller.Result;
  // Message priority: an export notice while no upload runs, then no controller, then busy with
  // percent, then result (fixed success text or the result's own message), then an idle hint.
  bool showNotice=notice!=null&&(controller==null||!controller.Busy);
  string message=showNotice?notice:controller==null?"诊断服务暂不可用，可导出日志。":controller.Busy?L.F("正在上传诊断 · {0}%",controller.Progress):result!=null?(result.Success?"诊断已上传。请将报告码发到 QQ 群 100000001，并描述问题。":result.Message):"诊断包含最近日志和基本环境信息，游戏文件不会上传。";
  // The error colour is used only for a failed export notice or a failed result that was not
  // cancelled.
  Theme.TextAt(g,message,12,showNotice?(noticeFailed?Theme.Error:Theme.Text):result!=null&&!result.Success&&!result.Cancelled?Theme.Error:Theme.Text,new RectangleF(46,382,666,44),false,true,false);
  if(controller!=null&&controller.Busy)
  {
   Theme.CardBox(g,new RectangleF(46,438,666,3),Theme.Border,1);
   // The bar width is 666 × Progress / 100, with a minimum of 3. At 50 percent it is 333 design
   // pixels.
   Theme.CardBox(g,new RectangleF(46,438,Math.Max(3,666*controller.Progress/100f),3),Theme.Gold,1);
  }
  else using(var codeFont=new Font("Consolas",31,FontStyle.Bold,GraphicsUnit.Pixel))using(Brush codeBrush=new SolidBrush(Theme.Gold))g.DrawString(LatestCode.Length==0?"— — — — — —":LatestCode,codeFont,codeBrush,new RectangleF(46,429,666,42));
  // Each report is shown as its code plus local receive time in month.day hour:minute form.
  var recent=controller==null||controller.Reports.Count==0?L.T("暂无报告记录"):L.T("最近报告")+"  "+string.Join("  ·  ",controller.Reports.ConvertAll(r=>r.Code+" "+r.ReceivedUtc.ToLocalTime().ToString("MM.dd HH:mm")).ToArray());
  Theme.TextAt(g,recent,10,Theme.Muted,new RectangleF(46,483,666,34),false,false,false);
  // Remaining seconds are rounded up, so 2.1 seconds left shows 3.
  var wait=controller!=null&&DateTime.UtcNow<controller.RetryUtc?L.F("请在 {0} 秒后重试。",(int)Math.Ceiling((controller.RetryUtc-DateTime.UtcNow).TotalSeconds)):"QQ 群 100000001 · 仅保留最近 5 次报告码";
  Theme.TextAt(g,wait,10,Theme.Muted,new RectangleF(46,523,666,24),false,true,false);
 }
 public void NotifySaved(string path) { notice=L.T("报告已保存：")+path;noticeFailed=false;Invalidate(); }
 public void NotifyFailure(string message) { notice=message;noticeFailed=true;Invalidate(); }
 public void SetAutoDiagnostics(bool enabled) { AutoDiagnostics=enabled;Invalidate(); }
 protected override void Dispose(bool disposing)
 {
  // Unsubscribing from L.Changed and the controller stops either source from keeping the panel
  // alive or refreshing it after disposal.
  if(disposing){timer.Dispose();L.Changed-=LanguageChanged;if(controller!=null)controller.Changed-=RefreshView;}
  // Fonts are disposed after base.Dispose, once the controls no longer draw with them.
  base.Dispose(disposing);if(disposing){foreach(Font font in fonts.Values)font.Dispose();fonts.Clear();}
 }
}
}

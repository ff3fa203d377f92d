/*
 * Converts release notes written in a small Markdown subset into styled runs, turns update error
 * codes and controller snapshots into status text, and hosts the launcher update window. The panel
 * listens for controller and language changes. On each change it rereads the snapshot, parses the
 * notes again only when their text differs, and sets button labels and enabled states from the
 * state. Painting draws the header, version line, status and progress bar from the same snapshot.
 * Layout uses a 760×680 design grid, scaled by one unit factor that applies to both control bounds
 * and the paint transform.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows.Forms;
using System;
namespace SelreRa {
    public static class UpdateMarkdown {
        /// <summary>
        /// Splits on newlines after normalizing CRLF, then applies heading or bullet handling and
        /// inline parsing to each line. Every line, even an empty one, ends with a "\n" run, so a
        /// null or empty source yields a single "\n" run.
        /// </summary>
        public static List<NoticeRun> Parse(string source) {
            List<NoticeRun> runs = new List<NoticeRun>();
            string normalized = (source??"").Replace("\r\n","\n");
            foreach(string raw in normalized.Split('\n')) {
                string line = raw;
                NoticeStyle style = NoticeStyle.Normal;
                // Only one to three hashes followed by whitespace make a heading, and bold+heading
                // then becomes the base style inherited by every inline run; "#### x" stays
                // literal text.
                Match heading = Regex.Match(line, @"^#{1,3}\s+(.+)$");
                if(heading.Success) { line = heading.Groups[1].Value; style = NoticeStyle.Bold|NoticeStyle.Heading; }
                else line = Regex.Replace(line, @"^\s*[-*+]\s+", "• ");
                Inline(runs,line,style,0); runs.Add(new NoticeRun{Text="\n"});
            }
            return runs;
        }
        /// <summary>
        /// Emits plain text between tokens with the inherited style. Code and link content is
        /// emitted as is, while bold and italic recurse on their inner text with the extra flag
        /// added.
        /// </summary>
        static void Inline(List<NoticeRun> runs, string line, NoticeStyle style, int depth) {
            // Beyond eight nested levels the remaining text is emitted unparsed in the current
            // style.
            if(depth>8) { runs.Add(new NoticeRun{Text=line,Style=style}); return; }
            // At the same position the alternatives are tried in order: code, link, bold, italic.
            // Links must be https and must not follow "!" or "\", so image syntax and escaped
            // brackets stay literal. Italic rejects neighbouring asterisks so it cannot take half
            // of "**". Example: "a **b** `c`" gives "a ", then "b" bold via recursion, then " ",
            // then "c" as code.
            Match m = Regex.Match(line, @"(?<code>`[^`\r\n]+`)|(?<link>(?<!!)(?<!\\)\[(?<label>[^\]\r\n]+)\]\((?<url>https://[^\s)]+)\))|(?<bold>\*\*[^*\r\n]+\*\*)|(?<italic>(?<!\*)\*[^*\r\n]+\*(?!\*))");
            int cursor = 0; while(m.Success) {
                // Plain text between the previous token and this one.
                if(m.Index>cursor) runs.Add(new NoticeRun{Text=line.Substring(cursor,m.Index-cursor),Style=style});
                // Strips the backticks: "`x`" has length 3, so Substring(1,1) gives "x".
                if(m.Groups["code"].Success) runs.Add(new NoticeRun{Text=m.Value.Substring(1,m.Length-2),Style=style|NoticeStyle.Code});
                else if(m.Groups["link"].Success) runs.Add(new NoticeRun{Text=m.Groups["label"].Value,Url=NotesMarkup.LinkTarget(m.Groups["url"].Value),Style=style});
                else { int skip=m.Groups["bold"].Success?2:1; Inline(runs,m.Value.Substring(skip,m.Length-skip*2),style|(skip==2?NoticeStyle.Bold:NoticeStyle.Italic),depth+1);}                
                cursor=m.Index+m.Length; m=m.NextMatch();
            }
            // Trailing text after the last token, or the whole line when nothing matched.
            if(cursor<line.Length) runs.Add(new NoticeRun{Text=line.Substring(cursor),Style=style});
        }
    }
    /// <summary>
    /// Any unlisted code, including null, falls to the default message, which says game launch is
    /// unaffected.
    /// </summary>
    public static class UpdateMessages {
        public static string Error(string code) { switch(code) {
            case "MANIFEST_INVALID": return "更新信息无效，可通过浏览器下载。";
            case "SIGNATURE_INVALID": return "无法验证更新来源，请通过官网下载。";
            case "MANIFEST_EXPIRED": return "更新信息已过期，暂时无法检查更新。";
            case "MANIFEST_ROLLBACK": return "更新信息版本异常，已保留当前启动器。";
            case "INCOMPATIBLE": return "新版不兼容当前环境，请查看版本要求。";
            case "DOWNLOAD_NETWORK": return "自动下载失败，可重试或使用浏览器下载。";
            case "SIZE_MISMATCH": return "更新文件大小不符，已停止安装。";
            case "HASH_MISMATCH": return "更新文件校验失败，已停止安装。";
            case "FILE_VERSION_MISMATCH": return "更新文件版本或架构不符，已停止安装。";
            case "TARGET_NOT_WRITABLE": return "原目录不可写，可通过浏览器下载后手动替换。";
            case "TARGET_LOCKED": return "启动器文件被占用，当前版本继续可用。";
            case "RESTART_FAILED": return "无法重启更新，当前启动器继续可用。";
            case "HEALTH_TIMEOUT": return "新版启动失败，已恢复上一版本。";
            case "RECOVERY_REQUIRED": return "更新需要手动恢复，上一版备份已保留。";
            default: return "暂时无法检查更新，游戏启动不受影响。"; }}
        /// <summary>
        /// Precedence is: install Error, then a ready or deferred update, then CheckError, then the
        /// plain state message.
        /// </summary>
        public static string Status(SelfUpdateSnapshot view) {
            if(view.Error!=null) return Error(view.Error);
            // Deferred wins over GameBusy. A negative Countdown means no timed restart; Countdown
            // 5 gives the "5 秒后重启" message. CheckError is tested only after this, so a failed
            // recheck does not hide an update that is already ready.
            if(view.State==SelfUpdateState.Ready || view.State==SelfUpdateState.Deferred)
                return view.Deferred?"新版已就绪，可随时重启更新。":view.GameBusy?"新版已就绪，当前操作结束后更新。":(view.Countdown<0?"新版已就绪，可随时重启更新。":L.F("新版已就绪，{0} 秒后重启启动器。",view.Countdown));
            if(view.CheckError!=null) return Error(view.CheckError);
            switch(view.State) {
                case SelfUpdateState.Checking: return "正在检查启动器更新…";
                case SelfUpdateState.Available: return "发现新版，正在准备自动下载。";
                case SelfUpdateState.Downloading: return "正在下载新版启动器…";
                case SelfUpdateState.Paused: return "下载已暂停，点击继续即可续传。";
                case SelfUpdateState.Applying: case SelfUpdateState.Restarting: return "正在更新启动器，游戏不会退出。";
                default: return "当前暂无启动器更新。"; }}
        public static string DisplayVersion(Version version) { return version.Revision==0?version.ToString(3):version.ToString(); }}
    public sealed class SelfUpdatePanel : ChromeForm {
        readonly SelfUpdateController controller; readonly Version current; readonly ArtButton close=new ArtButton(),action=new ArtButton{Primary=true},manual=new ArtButton(),later=new ArtButton(); readonly NotesDocument document=new NotesDocument(new List<NoticeRun>());
        /// <summary>
        /// fonts tracks the font the panel created for each control so it can be disposed later.
        /// unit is the design-grid scale factor, and rendered holds the last notes source that was
        /// parsed.
        /// </summary>
        readonly Dictionary<Control,Font> fonts=new Dictionary<Control,Font>(); float unit=1; string rendered="";
        public event Action<string> BrowserRequested;
        string initError;
        /// <summary>
        /// A null updater means initialization failed; the version then comes from the executing
        /// assembly and initializationError feeds the synthetic snapshot.
        /// </summary>
        public SelfUpdatePanel(SelfUpdateController updater, string initializationError) {
            controller=updater; initError=initializationError; current=updater==null?Assembly.GetExecutingAssembly().GetName().Version:updater.CurrentVersion;
            Text=L.T("启动器更新"); Size=new Size(760,680); MinimumSize=new Size(608,544);
            // Fits the start size to the primary work area minus a 24 px margin without enlarging
            // it, and clamps it to the minimum size. A 1280×600 area gives p = min(1, 1.65,
            // 576/680 ≈ 0.847), so the size is 643×576.
            Rectangle work=Screen.PrimaryScreen.WorkingArea; float p=Math.Min(1f,Math.Min((work.Width-24)/760f,(work.Height-24)/680f)); Size=new Size(Math.Max(608,(int)(760*p)),Math.Max(544,(int)(680*p)));
            Controls.AddRange(new Control[]{close,action,manual,later,document}); close.Text="×"; close.Click+=delegate { Close(); };
            // During a download the button pauses; in every other state it goes through
            // RetryAsync.
            action.Click+=async delegate { if(controller==null) return; if(controller.Snapshot.State==SelfUpdateState.Downloading) controller.Pause(); else await controller.RetryAsync(); };
            manual.Click+=delegate { Open(controller==null?UpdateDeployment.Current.ManualUrl:controller.ManualDownloadUrl); };
            later.Click+=delegate { if(controller!=null) controller.Later(); Close(); };
            document.LinkRequested+=Open; document.CopyRequested+=delegate(string text) { try { Clipboard.SetText(text); } catch(Exception ex) { Log.Write("Update notes copy: "+ex.Message); } };
            if(controller!=null) controller.Changed+=RefreshView;
            // Closing while a countdown is running (Countdown ≥ 0) calls Later, just like the 稍后
            // button. RefreshView runs before LayoutPanel so labels are set before the first
            // layout.
            L.Changed+=LanguageChanged; FormClosing+=delegate { if(controller!=null && controller.Snapshot.Countdown>=0) controller.Later(); }; RefreshView(); LayoutPanel();}
        /// <summary>
        /// URIs that LinkTarget rejects are ignored. A BrowserRequested subscriber takes over
        /// opening; otherwise open failures are logged and shown in an alert.
        /// </summary>
        void Open(string uri) { if(NotesMarkup.LinkTarget(uri)==null) return; if(BrowserRequested!=null) BrowserRequested(uri); else try { Steam.Open(uri); } catch(Exception ex) { Log.Write("Browser download: "+ex.Message); BorderlessAlert.ShowError(ex.Message);}}
        /// <summary>
        /// With no controller, a synthetic CheckFailed snapshot carries the init error or
        /// "CHECK_NETWORK", which has no case of its own and so shows the default message.
        /// </summary>
        SelfUpdateSnapshot View { get { return controller==null?new SelfUpdateSnapshot{State=SelfUpdateState.CheckFailed,Error=initError??"CHECK_NETWORK"}:controller.Snapshot; }}
        void LanguageChanged(object sender, EventArgs e) { Text=L.T("启动器更新"); RefreshView(); }
        void RefreshView() {
            if(IsDisposed) return;
            // When called from a non-UI thread, the method reposts itself with BeginInvoke and
            // returns.
            if(InvokeRequired) { BeginInvoke(new Action(RefreshView)); return; }
            SelfUpdateSnapshot snapshot=View;
            UpdateNotes notes=snapshot.Release==null?null:snapshot.Release.LocalNotes(L.Current);
            string source=notes==null?L.T("更新说明将在检查成功后显示。"):notes.Title+"\n\n"+notes.Body;
            // Runs are rebuilt only when the notes text changes, not on every state or progress
            // update.
            if(source!=rendered) { rendered=source; document.SetRuns(UpdateMarkdown.Parse(source)); }
            action.Text=L.T(snapshot.State==SelfUpdateState.Downloading?"暂停下载":snapshot.State==SelfUpdateState.Paused?"继续下载":snapshot.State==SelfUpdateState.Ready||snapshot.State==SelfUpdateState.Deferred?"立即重启更新":"重试更新");
            // Disabled without a controller, while checking, applying, restarting or incompatible,
            // and when a ready update waits on a busy game.
            action.Enabled=controller!=null && !snapshot.Checking && snapshot.State!=SelfUpdateState.Applying && snapshot.State!=SelfUpdateState.Restarting && snapshot.State!=SelfUpdateState.Incompatible && !((snapshot.State==SelfUpdateState.Ready||snapshot.State==SelfUpdateState.Deferred)&&snapshot.GameBusy);
            manual.Text=L.T("浏览器手动下载  ↗"); manual.Enabled=snapshot.State!=SelfUpdateState.Applying && snapshot.State!=SelfUpdateState.Restarting;
            // Later is shown only when an update is ready or deferred.
            later.Text=L.T("稍后"); later.Visible=snapshot.State==SelfUpdateState.Ready||snapshot.State==SelfUpdateState.Deferred;
            close.Enabled=snapshot.State!=SelfUpdateState.Applying && snapshot.State!=SelfUpdateState.Restarting;
            Invalidate();}
        /// <summary>
        /// Scales design-grid bounds by unit. Fonts are 20 px for close and 12 px otherwise, times
        /// unit; a cached font within 0.01 of the needed size is kept, and a replaced font is
        /// disposed after the swap.
        /// </summary>
        void Place(Control control,int x,int y,int width,int height) { control.SetBounds((int)(x*unit),(int)(y*unit),(int)(width*unit),(int)(height*unit));
            Font old; fonts.TryGetValue(control,out old); float size=(control==close?20:12)*unit; if(old!=null && Math.Abs(old.Size-size)<0.01) return;
            Font replacement=new Font(Theme.FontName,size,FontStyle.Regular,GraphicsUnit.Pixel); control.Font=replacement; fonts[control]=replacement; if(old!=null) old.Dispose();}
        /// <summary>
        /// Skips minimized or empty client areas, which would give a zero unit. Taking the smaller
        /// of the two ratios keeps the design aspect.
        /// </summary>
        void LayoutPanel() { if(fonts==null || WindowState==FormWindowState.Minimized || ClientSize.Width<=0 || ClientSize.Height<=0) return; unit=Math.Min(ClientSize.Width/760f,ClientSize.Height/680f);
            Place(close,691,20,40,30); Place(document,28,207,704,312); document.Unit=unit; Place(action,28,586,212,44); Place(manual,254,586,240,44); Place(later,508,586,144,44); Invalidate();}
        protected override void OnResize(EventArgs e) { base.OnResize(e); if(document!=null) LayoutPanel(); }
        protected override void OnPaint(PaintEventArgs e) {
            // After ScaleTransform, all drawing below uses design-grid coordinates.
            base.OnPaint(e); Graphics g=e.Graphics; g.ScaleTransform(unit,unit); SelfUpdateSnapshot view=View;
            Theme.TextAt(g,"启动器更新",24,Theme.Text,new RectangleF(28,28,600,38),true,true,false);
            Theme.CardBox(g,new RectangleF(28,83,704,110),Theme.Card,12);
            // The arrow form appears only when the release is newer than the running version.
            string comparison=view.Release!=null && view.Release.Version>current?UpdateMessages.DisplayVersion(current)+"  →  "+UpdateMessages.DisplayVersion(view.Release.Version):L.F("当前版本 {0}",UpdateMessages.DisplayVersion(current));
            Theme.TextAt(g,comparison,25,Theme.Gold,new RectangleF(48,99,650,42),true,false,false);
            string when=view.Release==null?"检查更新不会影响游戏启动。":L.F("发布于 {0}",view.Release.PublishedUtc.ToLocalTime().ToString("yyyy.MM.dd HH:mm"));
            // In the Incompatible state the line lists the release's requirements, so that state
            // reads Release fields.
            if(view.State==SelfUpdateState.Incompatible) when=L.F("需要 Windows {0}、.NET {1}，更新协议 {2}",view.Release.MinimumWindows,view.Release.MinimumFramework,view.Release.MinimumProtocol);
            Theme.TextAt(g,when,11,Theme.Muted,new RectangleF(48,148,650,25),false,true,false);
            Theme.TextAt(g,UpdateMessages.Status(view),12,view.Error==null?Theme.Text:Theme.Error,new RectangleF(28,532,704,24),false,true,false);
            // The fraction is clamped to 1 and is 0 when Total is unknown. 512 of 2048 bytes gives
            // 0.25, a bar 176 units wide.
            float progress=view.Total>0?Math.Min(1f,view.Received/(float)view.Total):0;
            // The filled bar is at least 5 units wide, so a tiny nonzero fraction stays visible.
            Theme.CardBox(g,new RectangleF(28,563,704,5),Theme.Border,2); if(progress>0) Theme.CardBox(g,new RectangleF(28,563,Math.Max(5,704*progress),5),Theme.Gold,2);
            // Shows sizes divided by 1024 to one decimal in the UI culture; the percent is
            // truncated, so 0.999 shows 99%.
            if(view.Total>0) Theme.TextAt(g,(view.Received/1024d).ToString("N1",L.Culture)+" / "+(view.Total/1024d).ToString("N1",L.Culture)+" KB · "+(int)(progress*100)+"%",10,Theme.Muted,new RectangleF(28,640,620,20),false,false,false);}
        /// <summary>
        /// Event handlers are removed before base disposal; cached fonts are disposed after it.
        /// </summary>
        protected override void Dispose(bool disposing) { if(disposing) { if(controller!=null) controller.Changed-=RefreshView; L.Changed-=LanguageChanged; } base.Dispose(disposing); if(disposing && fonts!=null) { foreach(Font font in fonts.Values) font.Dispose(); fonts.Clear(); } }
        /// <summary>
        /// Draws the notes text into the bitmap at the editor's screen location converted to panel
        /// client coordinates.
        /// </summary>
        public void RenderDocument(Bitmap bitmap) { document.RenderText(bitmap,PointToClient(document.EditorScreenLocation)); }
    }
}

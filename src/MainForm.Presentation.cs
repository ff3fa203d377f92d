/*
 * Backs the main launcher window: it reacts to launch failures and timeouts, gathers diagnostics,
 * reflects self-update state, switches languages, lays out every control and refreshes the
 * announcement card. A launch failure records the phase it happened in, moves the launch session
 * to Failed, picks a recovery action and starts at most one automatic diagnostic upload. That
 * upload reads the context captured just before it. Layout works in fixed design coordinates that
 * are multiplied by a single `unit` scale factor. All visible state is funnelled through
 * UpdateButtons and RefreshPresentation, which rebuild the accessible CanvasText values and redraw
 * the form. News reads go through one shared task, so overlapping refreshes merge into one read
 * instead of racing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Automation;
using Microsoft.Win32;

namespace SelreRa
{
    public sealed partial class MainForm : ChromeForm
    {
        /// <summary>
        /// True only while an updater exists and its snapshot is Applying or Restarting; during
        /// that window launch, settings, save, browse and error details are disabled.
        /// </summary>
        bool UpdaterApplying
        {
            get
            {
                return updater != null && (updater.Snapshot.State == SelfUpdateState.Applying || updater.Snapshot.State == SelfUpdateState.Restarting);
            }
        }

        /// <summary>
        /// The machine id is re-read from the data directory on every call, while the rest comes
        /// from the last captured diagnosticContext, so callers run CaptureDiagnosticContext first
        /// to avoid reporting stale state.
        /// </summary>
        DiagnosticBundle BuildDiagnostics(string trigger, string description, string contact, bool includeLogs)
        {
            string machineId = new DiagnosticStore(Preferences.DataDirectory).Read().MachineId;
            return DiagnosticBundleBuilder.Build(Log.Current, machineId, diagnosticContext, trigger, description, contact, includeLogs);
        }
        /// <summary>
        /// Locale maps "en" to en-US, "ru" to ru-RU and anything else to zh-CN. Platform is
        /// steamchina when the exe file name matches ignoring case, null when no client path is
        /// known, and steam otherwise. LaunchPhase prefers launchFailurePhase because failure
        /// handling later overwrites phase with a generic text. Without an updater, the update
        /// fields fall back to "unavailable", updaterError, zeros and DateTime.MinValue.
        /// </summary>
        void CaptureDiagnosticContext()
        {
            SelfUpdateSnapshot update = updater == null ? null : updater.Snapshot;
            diagnosticContext = new DiagnosticContext
            {
                Locale = L.Current == "en" ? "en-US" : (L.Current == "ru" ? "ru-RU" : "zh-CN"),
                Platform = string.Equals(Path.GetFileName(installation.SteamExe), "steamchina.exe", StringComparison.OrdinalIgnoreCase) ? "steamchina" : (installation.SteamExe == "" ? null : "steam"),
                SteamPath = installation.SteamExe,
                DotaPath = installation.DotaDirectory,
                WorkshopPath = installation.WorkshopDirectory,
                DotaInstalled = installation.DotaPresent,
                WorkshopInstalled = installation.WorkshopPresent,
                MinimizeAfterLaunch = preferences.MinimizeAfterLaunch,
                LaunchPhase = launchFailurePhase ?? phase,
                UpdateState = update == null ? "unavailable" : update.State.ToString(),
                UpdateError = update == null ? updaterError : (update.Error ?? update.CheckError),
                UpdateReceived = update == null ? 0L : update.Received,
                UpdateTotal = update == null ? 0L : update.Total,
                ManifestSequence = update == null ? 0L : update.ManifestSequence,
                LastCheckedUtc = update == null ? DateTime.MinValue : update.LastCheckedUtc,
                LastOnlineUtc = update == null ? DateTime.MinValue : update.LastOnlineUtc
            };
            // Set apart from the initializer so that a failure while enumerating running clients
            // leaves only this flag at its default and keeps the rest of the context.
            try { diagnosticContext.ClientRunning = Steam.RunningClientPaths().Length > 0; } catch (Exception) { }
        }
        /// <summary>
        /// Does nothing while the updater is applying. In shell mode it opens the records window's
        /// support view and passes the translated status only after a failure. Otherwise one
        /// DiagnosticPanel is created and then reused, so its handlers are attached only once.
        /// </summary>
        void ShowDiagnostics()
        {
            if (UpdaterApplying) return;
            if (shellEnabled && recordsWindow != null)
            {
                recordsWindow.ShowSupport(this, failed ? L.T(status) : null);
                return;
            }
            CaptureDiagnosticContext();
            if (diagnosticPanel == null || diagnosticPanel.IsDisposed)
            {
                diagnosticPanel = new DiagnosticPanel(diagnostics);
                diagnosticPanel.AutoDiagnostics = preferences.AutoDiagnostics;
                // Re-captures right before the panel uploads, so the report shows the state at
                // upload time rather than when the panel was opened.
                diagnosticPanel.UploadPreparing += CaptureDiagnosticContext;
                diagnosticPanel.ExportRequested += async delegate {
                    try
                    {
                        CaptureDiagnosticContext();
                        DiagnosticBundle bundle = BuildDiagnostics("build", SupportDraft.Description, SupportDraft.Contact, true);
                        // NotifySaved runs only when a path comes back from SaveAsync.
                        string path = await DiagnosticHtmlExport.SaveAsync(bundle, diagnosticPanel);
                        if (path != null) diagnosticPanel.NotifySaved(path);
                    }
                    catch (Exception exception)
                    {
                        // The delegate is async void, so an escaping exception would go unobserved
                        // on the UI context; it is logged and shown in the panel instead.
                        Log.Error("diagnostics", "export_failed", "", exception);
                        diagnosticPanel.NotifyFailure("保存报告失败：" + exception.Message);
                    }
                };
                diagnosticPanel.Show(DialogOwner);
            }
            else { diagnosticPanel.Show(); diagnosticPanel.Activate(); }
        }
        /// <summary>
        /// Marshals itself onto the UI thread and drops the call if no handle exists yet. Badge
        /// text order: no diagnostics service, busy uploading, successful result with its code,
        /// unsuccessful result, or the default label. The badge shows only on the main page while
        /// an upload runs or a result exists.
        /// </summary>
        void UpdateDiagnosticUi()
        {
            if (IsDisposed) return;
            if (InvokeRequired) { if (IsHandleCreated) BeginInvoke((Action)UpdateDiagnosticUi); return; }
            string text = diagnostics == null ? "日志与诊断" : (diagnostics.Busy ? "正在上传诊断…" : (diagnostics.Result != null && diagnostics.Result.Success ? L.F("诊断报告 · {0}", diagnostics.Result.Code) : (diagnostics.Result != null ? "诊断上传未完成" : "日志与诊断")));
            diagnosticBadge.Text = L.T(text);
            diagnosticBadge.Visible = !settingsPage && diagnostics != null && (diagnostics.Busy || diagnostics.Result != null);
            diagnosticReports.Enabled = diagnostics != null;
            RefreshPresentation();
        }
        /// <summary>
        /// Runs at most once, guarded by autoDiagnosticUploaded. Without consent it first asks for
        /// launch_failure consent. If that throws, it returns before setting the flag, so a later
        /// failure can try again. The flag is set even when postLaunchAutoUploaded makes it skip,
        /// so a launch failure after a post-launch upload never uploads.
        /// </summary>
        async void UploadLaunchFailure()
        {
            if (diagnostics == null || diagnostics.Busy || autoDiagnosticUploaded) return;
            if (!diagnostics.Consent)
            {
                try { diagnostics.UploadConsent("launch_failure", "启动流程未完成，自动诊断可能包含机器资料", "", true); }
                catch (Exception) { return; }
            }
            autoDiagnosticUploaded = true;
            if (postLaunchAutoUploaded) return;
            UpdateDiagnosticUi();
            // The context is captured here and not earlier so that it holds the failure phase and
            // status set by SetError just before.
            try { CaptureDiagnosticContext(); await diagnostics.UploadAsync(BuildDiagnostics("launch_failure", status, "", false)); }
            catch (Exception exception) { Log.Error("diagnostics", "launch_failure_upload_failed", "", exception); }
            finally { if (diagnosticPanel != null && !diagnosticPanel.IsDisposed) diagnosticPanel.SetAutoDiagnostics(preferences.AutoDiagnostics); UpdateDiagnosticUi(); }
        }
        /// <summary>
        /// launchFailurePhase must be saved before phase is overwritten. Recovery choice: an empty
        /// client path gives Settings. A failure in a connect, login, map check, map update or
        /// enter-game phase gives Client. Anything else gives Retry. For example, a failure during
        /// "正在更新地图" yields Client, so the recover button reads "打开客户端". Retry keeps the recover
        /// button hidden.
        /// </summary>
        void HandleLaunchFailure(Exception exception)
        {
            launchFailurePhase = phase;
            Log.Error("launch", "attempt_failed", "state=" + launchSession.State + "; phase=" + phase, exception);
            if (launchSession.State != LaunchState.Failed) launchSession.Move(LaunchState.Failed);
            if (!IsDisposed)
            {
                phase = "启动未完成"; percent = -1;
                SetError(exception.Message, installation.SteamExe == "" ? RecoveryAction.Settings : (launchFailurePhase == "正在连接 Steam" || launchFailurePhase == "等待客户端登录" || launchFailurePhase == "正在检查地图更新" || launchFailurePhase == "正在更新地图" || launchFailurePhase == "正在进入游戏" ? RecoveryAction.Client : RecoveryAction.Retry));
                RecordLaunchResult("启动未完成", status, true, launchFailurePhase);
                UploadLaunchFailure();
            }
        }
        /// <summary>
        /// Acts only while waitingForGame is set and the session is still WaitingForGame. A late
        /// timer tick or exit notice after success or cancel therefore cannot fail the launch a
        /// second time. The log records elapsed seconds, or 0 when no clock exists, and that the
        /// request was not resent.
        /// </summary>
        void HandleGameStartTimeout(bool clientExited = false)
        {
            if (!waitingForGame || launchSession.State != LaunchState.WaitingForGame) return;
            launchFailurePhase = phase; launchSession.Move(LaunchState.Failed); waitingForGame = false; phase = "启动超时";
            string text = clientExited ? "客户端已退出，尚未检测到 Dota 2。请打开所选客户端并完成登录后重试。" : "等待 Dota 2 启动超时。请查看所选客户端的登录、游戏更新或确认弹窗；启动请求不会自动重复发送。";
            Log.Error("launch", "game_start_timeout", "elapsedSeconds=" + (launchWaitClock == null ? 0 : (int)launchWaitClock.Elapsed.TotalSeconds) + "; clientExited=" + clientExited + "; requestResent=False", new TimeoutException(text));
            SetError(text, RecoveryAction.Client); RecordLaunchResult("启动超时", status, true, launchFailurePhase); UploadLaunchFailure();
        }
        /// <summary>
        /// Posts to the UI thread when called from another thread. The icon shows for an updater
        /// construction error, a snapshot error or check error, or a release newer than the running
        /// assembly. For example, release 1.4.0 against running 1.3.2 shows it. Selected mirrors
        /// Visible so the icon is highlighted whenever it appears.
        /// </summary>
        void UpdateUpdaterUi()
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke((Action)UpdateUpdaterUi); return; }
            SelfUpdateSnapshot snapshot = updater == null ? null : updater.Snapshot;
            updateIcon.Visible = updaterError != null || snapshot != null && (snapshot.Error != null || snapshot.CheckError != null || snapshot.Release != null && snapshot.Release.Version > Assembly.GetExecutingAssembly().GetName().Version);
            updateIcon.Selected = updateIcon.Visible;
            updateIcon.AccessibleName = L.T("启动器更新");
            UpdateButtons();
        }
        /// <summary>
        /// Shell mode routes to the records window's updates category; this cast requires its
        /// ContentRoot to be a RecordsWorkspace. Otherwise a single SelfUpdatePanel is reused while
        /// it is open.
        /// </summary>
        void ShowUpdatePanel()
        {
            if (shellEnabled && recordsWindow != null && !recordsWindow.IsDisposed)
            {
                recordsWindow.Show();
                recordsWindow.Activate();
                ((RecordsWorkspace)recordsWindow.ContentRoot).OpenSettingsCategory("updates");
                return;
            }
            if (updatePanel != null && !updatePanel.IsDisposed) { updatePanel.Activate(); return; }
            updatePanel = new SelfUpdatePanel(updater, updaterError);
            updatePanel.Show(DialogOwner);
        }
        /// <summary>
        /// Stores the untranslated key in labels so ApplyLanguage can re-translate the button
        /// later. Any click closes the language menu except a click on the language button, which
        /// toggles the menu itself.
        /// </summary>
        void Add(ArtButton button, string text, EventHandler click)
        {
            labels[button] = text;
            button.Text = L.T(text);
            button.AccessibleName = button.Text;
            button.Click += delegate(object sender, EventArgs args) { if (button != language) languageMenu.Visible = false; click(sender, args); };
            Controls.Add(button);
        }
        void LanguageChanged(object sender, EventArgs args) { ApplyLanguage(); }
        /// <summary>
        /// Shell mode keeps a fixed English title. Only controls registered in labels are
        /// re-translated by the loop; the rest are set by hand below. Layout runs last because
        /// translated text lengths and the compact labels change.
        /// </summary>
        void ApplyLanguage()
        {
            Text = shellEnabled ? "CYMETIX background controller" : L.T("DOTA66对战平台");
            foreach (KeyValuePair<Control, string> pair in labels) { pair.Key.Text = L.T(pair.Value); pair.Key.AccessibleName = pair.Key.Text; }
            autoMinimize.Text = L.T("游戏启动后最小化窗口");
            autoMinimize.AccessibleName = autoMinimize.Text;
            steamPath.AccessibleName = L.T("客户端路径");
            steamPath.AccessibleDescription = L.T("留空自动检测；仅检测失败时手动选择客户端。");
            pathPlaceholder.Text = L.T("自动检测（推荐）");
            language.Text = L.Current == "ru" ? "Русский ▾" : (L.Current == "en" ? "English ▾" : "中文 ▾");
            language.AccessibleName = L.T("切换语言");
            updateIcon.AccessibleName = L.T("启动器更新");
            website.AccessibleName = L.T("官方网站") + " launcher.example";
            invite.AccessibleDescription = L.T("打开 SelreRa 玩家交流群邀请页 · 群号 1009610792。");
            close.AccessibleName = L.T("关闭");
            minimize.AccessibleName = L.T("最小化");
            // Entry 0 follows the system language. languageChoices and languageCodes must hold
            // four entries in this same order, or the Selected comparison marks the wrong item.
            string[] choices = { L.T("跟随系统"), "中文", "English", "Русский" };
            for (int i = 0; i < choices.Length; i++)
            {
                languageChoices[i].Text = choices[i]; languageChoices[i].AccessibleName = choices[i];
                languageChoices[i].Selected = L.Normalize(preferences.Language) == languageCodes[i];
            }
            UpdateButtons(); UpdateDiagnosticUi(); LayoutUi(); SyncSemanticState(); Invalidate(true);
        }
        /// <summary>
        /// The selection is normalized once and used both for L and for the stored preference.
        /// Preview mode never writes the file. A failed save keeps the new language in memory and
        /// reports a Retry error.
        /// </summary>
        public void ChangeLanguage(string selection)
        {
            preferences.Language = L.Normalize(selection); L.Configure(preferences.Language); ApplyLanguage();
            if (!preview) try { preferences.Save(Preferences.FilePath); } catch (Exception exception) { SetError("语言已切换，但无法保存选择：" + exception.Message, RecoveryAction.Retry); }
        }
        /// <summary>
        /// Draws the open language menu onto a bitmap of the form rendered elsewhere. The child's
        /// own DrawToBitmap output is clipped to the same 12*unit rounded shape at the menu's
        /// position, so corners match the on-screen region.
        /// </summary>
        public void RenderOverlays(Bitmap bitmap)
        {
            if (!languageMenu.Visible) return;
            using (Bitmap overlay = new Bitmap(languageMenu.Width, languageMenu.Height))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (GraphicsPath path = Theme.Round(new RectangleF(languageMenu.Left, languageMenu.Top, languageMenu.Width, languageMenu.Height), 12 * unit))
            {
                languageMenu.DrawToBitmap(overlay, new Rectangle(Point.Empty, overlay.Size));
                graphics.SetClip(path);
                graphics.DrawImageUnscaled(overlay, languageMenu.Location);
            }
        }
        /// <summary>
        /// Any click on the form background closes the menu; the null check covers mouse input
        /// before the menu has been created.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (languageMenu != null) languageMenu.Visible = false; base.OnMouseDown(e); }
        /// <summary>
        /// Returning true consumes Escape when the menu is open, so the form's default Escape
        /// handling does not also run, and focus goes back to the language button.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message message, Keys keyData)
        {
            if (keyData == Keys.Escape && languageMenu.Visible)
            {
                languageMenu.Visible = false;
                language.Focus();
                return true;
            }
            return base.ProcessCmdKey(ref message, keyData);
        }
        void ToggleLanguageMenu()
        {
            languageMenu.Visible = !languageMenu.Visible;
            if (!languageMenu.Visible) { language.Focus(); return; }
            languageMenu.BringToFront();
            // IndexOf returns -1 for an unknown code; Math.Max then focuses choice 0, "follow
            // system".
            int selected = Array.IndexOf(languageCodes, L.Normalize(preferences.Language));
            languageChoices[Math.Max(0, selected)].Focus();
        }
        /// <summary>
        /// Design coordinates are multiplied by unit and truncated. The pixel font size is 16 bold
        /// for launch, 18 for close and minimize, and 12 otherwise, floored after scaling. At unit
        /// 1.5 that gives 24, 27 and 18 px. Fonts are cached per control and rebuilt only when the
        /// size changes. The old font is disposed after the new one is assigned, so a control never
        /// holds a disposed font.
        /// </summary>
        void Position(Control control, int x, int y, int w, int h)
        {
            control.SetBounds((int)(x * unit), (int)(y * unit), (int)(w * unit), (int)(h * unit));
            float size = control == launch ? 16 : (control == close || control == minimize ? 18 : 12);
            float scaled = (float)Math.Floor(size * unit);
            Font current; controlFonts.TryGetValue(control, out current);
            if (current != null && Math.Abs(current.Size - scaled) < 0.01f) return;
            Font font = new Font(Theme.FontName, scaled, control == launch ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            control.Font = font; controlFonts[control] = font;
            if (current != null) current.Dispose();
        }
        /// <summary>
        /// CanvasText only needs scaled bounds; its font is not managed here.
        /// </summary>
        void Position(CanvasText text, int x, int y, int w, int h) { text.SetBounds((int)(x * unit), (int)(y * unit), (int)(w * unit), (int)(h * unit)); }
        internal void NotifySemanticChange(CanvasText text)
        {
            if (!IsHandleCreated || semanticTexts == null) return;
            // The accessible child id places semantic texts after every real control, so it must
            // agree with the numbering used by the accessibility object.
            int id = Controls.Count + Array.IndexOf(semanticTexts, text);
            AccessibilityNotifyClients(AccessibleEvents.NameChange, id);
            AccessibilityNotifyClients(AccessibleEvents.ValueChange, id);
        }
        protected override AccessibleObject CreateAccessibilityInstance() { return new MainAccessibility(this); }
        /// <summary>
        /// Skipped while minimized or at zero size. Compact mode starts below 1040x720 and uses a
        /// 780x540 design. unit is the smaller axis ratio but never below 1. Example: at 1560x1080,
        /// unit = min(1.5, 1.5) = 1.5. At 900x600 (compact), unit = min(1.154, 1.111) ≈ 1.111.
        /// </summary>
        void LayoutUi()
        {
            if (WindowState == FormWindowState.Minimized || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            compact = ClientSize.Width < 1040 || ClientSize.Height < 720;
            unit = Math.Max(1f, Math.Min(ClientSize.Width / (compact ? 780f : 1040f), ClientSize.Height / (compact ? 540f : 720f)));
            if (compact)
            {
                Position(home, 12, 108, 102, 40); Position(settings, 12, 158, 102, 40); Position(workshop, 12, 444, 102, 38); Position(playerRecords, 12, 208, 102, 40);
                Position(website, 325, 14, 155, 30); Position(close, 724, 14, 36, 30); Position(minimize, 678, 14, 40, 30);
                Position(language, 538, 14, 132, 30); Position(updateIcon, 494, 14, 36, 30);
                // The menu height of 177 fits four 36-high choices at a 41 stride: the last ends
                // at 8+3*41+36 = 167.
                Position(languageMenu, 527, 50, 233, 177);
                for (int i = 0; i < languageChoices.Length; i++) Position(languageChoices[i], 8, 8 + i * 41, 217, 36);
                Position(refresh, 608, 65, 152, 32); Position(launch, 162, 209, 276, 44); Position(cancel, 456, 232, 286, 32);
                Position(readNotes, 623, 116, 121, 28);
                Position(downloads, 144, 435, 145, 36); Position(folder, 301, 435, 145, 36); Position(invite, 458, 435, 145, 36); Position(logs, 615, 435, 145, 36);
                Position(steamPath, 162, 157, 430, 26); Position(browse, 606, 149, 138, 38); Position(autoMinimize, 162, 231, 580, 32);
                Position(uploadDiagnostics, 160, 397, 183, 32); Position(exportDiagnostics, 352, 397, 183, 32); Position(diagnosticReports, 544, 397, 200, 32);
                Position(save, 144, 449, 180, 34);
                Position(back, 335, 449, 150, 34); Position(checkUpdate, 496, 449, 264, 34);
                Position(diagnosticBadge, 544, 410, 216, 24);
                // recover shares cancel's bounds. They never show together, since cancel needs
                // busy or waiting and recover needs neither.
                Position(recover, 456, 232, 286, 32); Position(errorDetails, 650, 496, 98, 28);
            }
            else
            {
                Position(home, 20, 147, 156, 44); Position(settings, 20, 203, 156, 44); Position(workshop, 20, 613, 156, 40); Position(playerRecords, 20, 259, 156, 44);
                Position(website, 560, 17, 155, 30); Position(close, 978, 16, 40, 30); Position(minimize, 930, 16, 40, 30);
                Position(language, 785, 16, 132, 30); Position(languageMenu, 785, 54, 233, 177);
                Position(updateIcon, 730, 16, 40, 30);
                for (int i = 0; i < languageChoices.Length; i++) Position(languageChoices[i], 8, 8 + i * 41, 217, 36);
                Position(launch, 263, 311, 275, 54); Position(cancel, 263, 271, 275, 34);
                Position(downloads, 240, 579, 172, 42); Position(folder, 427, 579, 172, 42);
                Position(invite, 614, 579, 172, 42); Position(logs, 801, 579, 172, 42); Position(refresh, 845, 81, 136, 34);
                Position(steamPath, 264, 248, 534, 28); Position(browse, 813, 238, 157, 42); Position(autoMinimize, 262, 328, 650, 32);
                Position(save, 262, 600, 182, 38); Position(back, 459, 600, 182, 38); Position(checkUpdate, 655, 600, 315, 38);
                Position(uploadDiagnostics, 262, 536, 170, 40); Position(exportDiagnostics, 445, 536, 170, 40); Position(diagnosticReports, 628, 536, 330, 40);
                Position(diagnosticBadge, 711, 552, 261, 24);
                Position(readNotes, 838, 176, 121, 30);
                Position(recover, 263, 271, 275, 34); Position(errorDetails, 865, 657, 100, 30);
            }
            workshop.Text = L.T(compact ? "工坊" : "工坊与更新日志  ↗");
            settings.Text = L.T(compact ? "设置" : "启动设置");
            // The placeholder sits exactly over the path box with the same font, so it reads as
            // hint text inside the box.
            pathPlaceholder.Bounds = steamPath.Bounds; pathPlaceholder.Font = steamPath.Font;
            // The rounded region depends on the menu's scaled size and is rebuilt on each layout;
            // the old region is disposed only after it is replaced.
            using (GraphicsPath menu = Theme.Round(new RectangleF(0, 0, languageMenu.Width, languageMenu.Height), 12 * unit))
            { Region old = languageMenu.Region; languageMenu.Region = new Region(menu); if (old != null) old.Dispose(); }
            bool main = !settingsPage;
            foreach (Control control in new Control[] { launch, cancel, downloads, folder, invite, logs, refresh }) control.Visible = main;
            // Overrides the blanket main-page visibility just set: cancel appears only while work
            // is in progress.
            cancel.Visible = main && (busy || waitingForGame);
            readNotes.Visible = main; readNotes.Enabled = news != null && news.Notes != null;
            foreach (Control control in new Control[] { steamPath, browse, autoMinimize, save, back, checkUpdate, uploadDiagnostics, exportDiagnostics, diagnosticReports }) control.Visible = !main;
            Position(statusSemantic, compact ? 156 : 255, compact ? 497 : 657, compact ? 592 : 706, compact ? 26 : 30);
            Position(progressSemantic, compact ? 156 : 255, compact ? 525 : 690, compact ? 592 : 710, 2);
            Position(clientSemantic, compact ? 162 : 262, compact ? 341 : 470, compact ? 188 : 153, 57);
            Position(dotaSemantic, compact ? 361 : 421, compact ? 341 : 470, compact ? 188 : 153, 57);
            Position(mapSemantic, compact ? 560 : 572, compact ? 341 : 470, compact ? 188 : 153, 57);
            Position(notesSemantic, compact ? 464 : 595, compact ? 151 : 222, compact ? 278 : 354, compact ? 74 : 136);
            Position(consequenceSemantic, compact ? 162 : 264, compact ? 266 : 374, compact ? 580 : 690, 23);
            foreach (CanvasText text in new[] { clientSemantic, dotaSemantic, mapSemantic, notesSemantic, consequenceSemantic }) text.Visible = main;
            // Tab order is rebuilt for whichever page is visible, starting at 0, while navigation
            // and window buttons keep fixed indices from 20 upward after them.
            Control[] ordered = main ? new Control[] { launch, recover, cancel, refresh, downloads, folder, invite, logs, readNotes, errorDetails, diagnosticBadge } : new Control[] { steamPath, browse, autoMinimize, save, back, checkUpdate, uploadDiagnostics, exportDiagnostics, diagnosticReports };
            for (int i = 0; i < ordered.Length; i++) ordered[i].TabIndex = i;
            home.TabIndex = 20; settings.TabIndex = 21; workshop.TabIndex = 22; language.TabIndex = 30; updateIcon.TabIndex = 31; minimize.TabIndex = 32; close.TabIndex = 33; languageMenu.TabIndex = 34; website.TabIndex = 24;
            UpdateDiagnosticUi();
            home.Selected = main; settings.Selected = !main; UpdateButtons(); RefreshPresentation();
        }
        /// <summary>
        /// Resize can arrive during construction, before the controls exist, hence the null checks.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); if (launch != null && home != null) LayoutUi(); }
        void ShowSettings(bool show)
        {
            settingsPage = show;
            // Opening the settings page loads the saved values into the editors; leaving it writes
            // nothing back.
            if (show) { steamPath.Text = preferences.SteamExe; autoMinimize.Checked = preferences.MinimizeAfterLaunch; }
            LayoutUi();
            if (shellEnabled) ShowShell(show);
        }
        /// <summary>
        /// Every mode resets launch state to idle except language-menu and the notes modes, which
        /// layer on top of current state. Each mode then sets fixed sample status, phase and
        /// percent values. notes-offline needs existing news to mark.
        /// </summary>
        public void ApplyPreview(string mode)
        {
            if (mode == "settings") { ShowSettings(true); return; }
            if (mode != "language-menu" && !mode.StartsWith("notes-", StringComparison.Ordinal))
            {
                busy = false; waitingForGame = false; running = false; failed = false; phase = "等待操作"; percent = -1;
            }
            if (mode == "updating") { busy = true; phase = "正在更新地图"; percent = 63; status = "正在更新地图 · 63% · 166.2 / 264.0 MB"; }
            if (mode == "stopping") { busy = true; phase = "正在结束 Dota 2"; status = "正在结束 Dota 2…"; }
            if (mode == "checking") { busy = true; phase = "正在检查地图更新"; status = "正在检查地图更新 · 向 Steam 确认最新版…"; }
            if (mode == "login") { busy = true; phase = "等待客户端登录"; status = "等待客户端登录或连接网络 · 已请求打开登录窗口…"; }
            if (mode == "entering") { waitingForGame = true; phase = "正在进入游戏"; status = "正在进入游戏 · 等待 Dota 2 启动并加载 SelreRa…"; }
            if (mode == "running") { running = true; status = "Dota 2 正在运行，点击启动即可进入地图。"; }
            if (mode == "started") { running = true; phase = "游戏已启动"; status = "Dota 2 已启动，游戏过程中关闭启动器不影响游玩。"; }
            if (mode == "error") { failed = true; recoveryAction = RecoveryAction.Client; status = "未能连接 Steam。请确认客户端已登录且在线后重试。"; }
            if (mode == "notes-offline" && news != null) news.Offline = true;
            if (mode == "notes-empty") news = null;
            if (mode == "notes-loading") refreshingNews = true;
            UpdateButtons(); LayoutUi(); if (mode == "language-menu") { languageMenu.Visible = true; languageMenu.BringToFront(); }
        }
        void UpdateButtons()
        {
            // Launch needs a known client path and no busy, inspecting, waiting or
            // updater-applying state. The later UpdaterApplying line overrides the individual
            // enables set before it.
            bool ready = installation.SteamExe != "" && !busy && !inspecting && !waitingForGame && !UpdaterApplying;
            launch.Enabled = ready;
            refresh.Enabled = !busy && !inspecting && !waitingForGame; settings.Enabled = !busy && !inspecting && !waitingForGame; home.Enabled = !busy;
            cancel.Visible = (busy || waitingForGame) && !settingsPage;
            cancel.Enabled = (busy || waitingForGame) && !closing;
            save.Enabled = browse.Enabled = checkUpdate.Enabled = !UpdaterApplying;
            if (UpdaterApplying) refresh.Enabled = settings.Enabled = home.Enabled = save.Enabled = browse.Enabled = false;
            // Text priority: in progress, then running, then failed retry, then the default label.
            launch.Text = L.T(waitingForGame || busy ? "启动中…" : (running ? "进入 SelreRa" : (failed ? "重试进入 SelreRa" : "启动 SelreRa  →")));
            launch.AccessibleName = launch.Text;
            launch.AccessibleDescription = L.T(LaunchConsequence);
            // Shown only on the main page after a failure whose recovery action is not Retry, and
            // only when idle.
            recover.Visible = !settingsPage && failed && recoveryAction != RecoveryAction.Retry && !busy && !waitingForGame;
            recover.Enabled = !UpdaterApplying && !inspecting;
            recover.Text = L.T(recoveryAction == RecoveryAction.Settings ? "启动设置" : "打开客户端"); recover.AccessibleName = recover.Text;
            errorDetails.Visible = failed; errorDetails.Enabled = !UpdaterApplying; RefreshPresentation();
        }
        /// <summary>
        /// With a workshop copy and online news, NeedsUpdate gives "new version". Offline or
        /// missing news, or a version mismatch without a needed update, gives "found local map".
        /// Otherwise it is "synced". Without a workshop copy the map waits for download.
        /// </summary>
        string MapState()
        {
            if (installation.WorkshopPresent)
                return news != null && !news.Offline && localVersion.NeedsUpdate(news.Notes) ? "地图有新版本" : (news == null || news.Offline || !localVersion.Matches(news.Notes) ? "已找到本地地图" : "地图版本已同步");
            return "地图等待下载";
        }
        string LaunchConsequence
        {
            get
            {
                if (!running) return "自动检查地图更新并进入 SelreRa。";
                return "检查地图版本并保留 Dota 2；首次准备通道时可能重启。";
            }
        }
        void SyncSemanticState()
        {
            pathPlaceholder.Visible = settingsPage && steamPath.Text.Length == 0 && !steamPath.Focused; if (pathPlaceholder.Visible) pathPlaceholder.BringToFront();
            // The status line shrinks after a failure to make room for errorDetails. In compact
            // mode 156+475 = 631 stays left of the button at 650; in full mode 255+590 = 845 stays
            // left of 865.
            statusSemantic.Width = (int)((compact ? (failed ? 475 : 592) : (failed ? 590 : 706)) * unit);
            statusSemantic.UpdateText(L.T("启动状态") + ": " + L.T(status));
            // A percent below 0 means indeterminate progress, so no percentage is appended.
            progressSemantic.Visible = busy || waitingForGame; progressSemantic.UpdateText(L.T("启动进度") + ": " + L.T(phase) + (percent >= 0 ? " · " + percent + "%" : ""));
            clientSemantic.UpdateText(L.T("客户端安装") + ": " + L.T(Steam.ClientName(installation.SteamExe)) + " · " + L.T(installation.SteamExe != "" ? "已安装" : "未找到"));
            dotaSemantic.UpdateText("Dota 2: " + L.T(running ? "运行中" : (installation.DotaPresent ? "已安装" : "未安装")));
            mapSemantic.UpdateText("SelreRa: " + L.T(MapState()));
            consequenceSemantic.UpdateText(L.T(LaunchConsequence));
            string summary = news == null || news.Notes == null ? L.T("暂时无法读取，可前往工坊查看原文。") : NotesText.CardSummary(news.Notes, news.Notes.ChangesCurrent && !news.ChangesUnavailable);
            string important = news == null || news.Notes == null ? "" : NotesText.Important(NotesText.FromBbCode(news.Notes.Description));
            // The important line from the description is appended only when the summary does not
            // already contain it, which avoids showing it twice.
            if (important != "" && summary.IndexOf(important, StringComparison.Ordinal) < 0) summary += "\n" + important;
            notesSemantic.UpdateText(L.T("公告与公开说明") + ": " + summary);
        }
        void RefreshPresentation()
        {
            // The single redraw path: it rebuilds semantic text, keeps an open menu above other
            // controls, repaints and tells any presentationChanged listener.
            SyncSemanticState(); if (languageMenu.Visible) languageMenu.BringToFront(); Invalidate(); if (presentationChanged != null) presentationChanged();
        }
    }
}

/*
 * Builds and wires the launcher's main window: the constructor sizes the window to the screen's
 * DPI and working area, then passes each art button, its label key and its click handler to Add.
 * It also sets up the path box, the toggle and the accessible canvas texts. The handlers share
 * mutable state such as status, phase, operation, launchSession and the preference object, and
 * each change is shown again through RefreshPresentation, UpdateButtons or SetError. Outside
 * preview, startup work waits for the first Shown event, and two timers keep polling. In preview a
 * fixed installation is used, and the timers, self-updater and diagnostics are never created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Resources;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace SelreRa
{
    public sealed partial class MainForm : ChromeForm
    {
        readonly ArtButton launch = new ArtButton { Primary = true };
        readonly ArtButton cancel = new ArtButton();
        readonly ArtButton recover = new ArtButton();
        readonly ArtButton errorDetails = new ArtButton();

        /// <summary>
        /// Starts empty; preview mode replaces it with a fixed installation so the window can be
        /// drawn without a real client.
        /// </summary>
        Installation installation = new Installation();
        Process operationProcess;
        /// <summary>
        /// Passed through ApplyLanguage when saving finds no usable client path, so the stored text
        /// is localised at display time.
        /// </summary>
        string pathErrorMessage = "";

        readonly ArtButton home = new ArtButton();
        readonly ArtButton settings = new ArtButton();
        readonly ArtButton workshop = new ArtButton();
        readonly ArtButton refresh = new ArtButton();
        readonly ArtButton website = new ArtButton { Glass = true };
        readonly ArtButton minimize = new ArtButton();
        readonly ArtButton close = new ArtButton();
        readonly ArtButton logs = new ArtButton();
        readonly ArtButton downloads = new ArtButton();
        readonly ArtButton folder = new ArtButton();
        readonly ArtButton invite = new ArtButton();
        readonly ArtButton browse = new ArtButton();
        readonly ArtButton save = new ArtButton();
        readonly ArtButton back = new ArtButton();
        readonly ArtButton readNotes = new ArtButton { Glass = true };
        readonly ArtButton playerRecords = new ArtButton();
        readonly ArtButton language = new ArtButton();
        readonly ArtButton updateIcon = new ArtButton();
        readonly ArtButton checkUpdate = new ArtButton();
        readonly ArtButton uploadDiagnostics = new ArtButton();
        readonly ArtButton exportDiagnostics = new ArtButton();
        readonly ArtButton diagnosticReports = new ArtButton();
        readonly ArtButton diagnosticBadge = new ArtButton();
        DiagnosticContext diagnosticContext = new DiagnosticContext();
        readonly Panel languageMenu = new Panel { BackColor = Theme.Card, Visible = false };
        /// <summary>
        /// Parallel to languageCodes by index; the loop in the constructor pairs choice i with code
        /// i, so both arrays must keep the same length and order.
        /// </summary>
        readonly ArtButton[] languageChoices = new[] { new ArtButton(), new ArtButton(), new ArtButton(), new ArtButton() };
        readonly string[] languageCodes = { "auto", "zh", "en", "ru" };
        readonly Dictionary<Control, string> labels = new Dictionary<Control, string>();
        readonly Toggle autoMinimize = new Toggle();
        readonly TextBox steamPath = new TextBox();
        readonly Label pathPlaceholder = new Label { AutoSize = false, BackColor = Theme.Card, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft, TabStop = false };
        /// <summary>
        /// These canvas texts carry accessible roles for text that is otherwise only painted; each
        /// is bound to the form after construction.
        /// </summary>
        readonly CanvasText statusSemantic = new CanvasText { AccessibleRole = AccessibleRole.StatusBar };
        readonly CanvasText progressSemantic = new CanvasText { AccessibleRole = AccessibleRole.ProgressBar };
        readonly CanvasText clientSemantic = new CanvasText();
        readonly CanvasText dotaSemantic = new CanvasText();
        readonly CanvasText mapSemantic = new CanvasText();
        readonly CanvasText notesSemantic = new CanvasText();
        readonly CanvasText consequenceSemantic = new CanvasText();

        /// <summary>
        /// Ticks once a second to poll the game and advance the self-updater; newsTimer below ticks
        /// once a minute.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        readonly System.Windows.Forms.Timer newsTimer = new System.Windows.Forms.Timer();
        readonly CancellationTokenSource newsLifetime = new CancellationTokenSource();
        LocalWorkshopVersion localVersion = new LocalWorkshopVersion();
        DateTime nextNewsCheck = DateTime.MinValue;
        LaunchSession launchSession = new LaunchSession();
        string status = "正在检测本地游戏环境…";
        string phase = "等待操作";
        int percent = -1;
        /// <summary>
        /// Scale factor for painted sizes; the language menu's corner radius is 12 times this
        /// value.
        /// </summary>
        float unit = 1f;
        readonly Dictionary<Control, Font> controlFonts = new Dictionary<Control, Font>();
        /// <summary>
        /// Compared case-insensitively, so two entries differing only in letter case count as one.
        /// </summary>
        readonly HashSet<string> protocolPrompted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly WindowsLauncherSteamAccounts lobbyAccounts = new WindowsLauncherSteamAccounts();
        internal readonly SupportDraft SupportDraft = new SupportDraft();
        internal string SupportNotice = "";

        public MainForm(Preferences prefs, bool renderPreview, string skipRelease,
            string initializationError)
        {
            preferences = prefs;
            preview = renderPreview;
            // Must run before the first L.T call so the window title is already translated into
            // the saved language.
            L.Configure(preferences.Language);
            Text = L.T("DOTA66对战平台");
            Size = new Size(1040, 720);
            MinimumSize = new Size(780, 540);
            var work = Screen.PrimaryScreen.WorkingArea;
            float dpi = 1f;
            using (var m = CreateGraphics()) dpi = m.DpiX / 96f;
            // Scale is the DPI factor capped by what fits the work area with a 24-pixel margin. At
            // 144 DPI (1.5) on a 1366x728 work area, the limits are 1.29 and 0.978, so fit is
            // 0.978 and the window becomes 1017x704.
            float fit = Math.Min(dpi, Math.Min((work.Width - 24) / 1040f, (work.Height - 24) / 720f));
            if (!preview) Size = new Size((int)(1040 * fit), (int)(720 * fit));

            // Home and settings are ignored while busy, and settings also while a client
            // inspection runs, so the view cannot switch under an operation.
            Add(home, "游戏主页", (s, e) => { if (!busy) ShowSettings(false); });
            Add(settings, "启动设置", (s, e) => { if (!busy && !inspecting) ShowSettings(true); });
            Add(playerRecords, "战绩与天梯", async (s, e) => await OpenPlayerRecordsAsync());
            Add(workshop, "工坊与更新日志  ↗", (s, e) => Open(Game.WorkshopPage));
            Add(website, "launcher-site.example  ↗", (s, e) => OpenExternal("https://launcher-site.example/"));
            Add(launch, "启动 SelreRa  →", async (s, e) => await LaunchAsync());
            // A running operation is only asked to cancel. Without one, a pending wait for the
            // game is just abandoned and nothing is sent to the game or the client. The session
            // moves to Cancelled only if it is still in WaitingForGame, so any other state it has
            // reached is kept.
            Add(cancel, "取消当前操作", (s, e) =>
            {
                if (operation != null) operation.Cancel();
                else if (waitingForGame)
                {
                    waitingForGame = false;
                    if (launchSession.State == LaunchState.WaitingForGame) launchSession.Move(LaunchState.Cancelled);
                    status = "已停止等待游戏启动。已发送的客户端请求可能仍会继续。";
                    phase = "已取消";
                    RecordLaunchResult("已取消", status, false, null);
                    Log.Info("launch", "game_start_wait_cancelled", "Stopped observing the already dispatched request; no game or client was stopped.");
                    UpdateButtons();
                }
            });
            Add(recover, "打开客户端", (s, e) => Recover());
            Add(errorDetails, "错误详情", (s, e) => { using (var d = new ErrorDetailsForm(status)) d.ShowDialog(DialogOwner); });
            Add(refresh, "重新检测", async (s, e) => await InspectAsync());
            Add(minimize, "—", (s, e) => WindowState = FormWindowState.Minimized);
            Add(close, "×", (s, e) => Close());
            Add(language, "中文 ▾", (s, e) => ToggleLanguageMenu());
            Add(updateIcon, "↓", (s, e) => ShowUpdatePanel());
            updateIcon.Visible = false;
            Add(checkUpdate, "检查启动器更新", async (s, e) =>
            {
                ShowSettings(false);
                await CheckLauncherUpdateAsync();
            });
            Add(uploadDiagnostics, "上传诊断", (s, e) => ShowDiagnostics());
            // The export runs on the thread pool; Task.Run unwraps the returned task, so the await
            // yields the bundle itself. On any failure the upload dialog shows the log root and
            // the error message, and then the window enters an error state offering Retry.
            Add(exportDiagnostics, "导出日志", async (s, e) =>
            {
                try
                {
                    ShowSettings(false);
                    Status(L.T("正在导出诊断包…"));
                    var bundle = await System.Threading.Tasks.Task.Run(() =>
                        diagnostics.ExportAsync(BuildDiagnostics("export", "", "", true)));
                    Explorer.Reveal(bundle.FilePath);
                    Status(L.T("诊断包已导出并已在资源管理器中定位。"));
                }
                catch (Exception error)
                {
                    using (var d = new UploadDialog(LauncherLogging.RootDirectory, error.Message))
                        d.ShowDialog(DialogOwner);
                    SetError(error.Message, RecoveryAction.Retry);
                }
            });
            Add(diagnosticReports, "查看报告", (s, e) => ShowDiagnostics());
            Add(diagnosticBadge, "日志与诊断", (s, e) => ShowDiagnostics());
            diagnosticBadge.Visible = false;
            Controls.Add(languageMenu);
            // The half-pixel inset keeps the one-pixel border inside the panel's edge, and the
            // radius follows unit.
            languageMenu.Paint += (sender, args) =>
            {
                using (var path = Theme.Round(new RectangleF(.5f, .5f, languageMenu.Width - 1,
                    languageMenu.Height - 1), 12 * unit))
                using (var pen = new Pen(Theme.Border)) args.Graphics.DrawPath(pen, path);
            };
            for (int i = 0; i < languageChoices.Length; i++)
            {
                // Copied into locals because the lambda would otherwise capture the shared loop
                // variable i, which equals 4 after the loop and would index past both arrays.
                string code = languageCodes[i];
                var choice = languageChoices[i];
                choice.TabIndex = i;
                choice.Click += (s, e) =>
                {
                    ChangeLanguage(code);
                    languageMenu.Visible = false;
                    // Focus goes back to the language button once the menu hides, so keyboard
                    // users are not left on a hidden control.
                    language.Focus();
                };
                languageMenu.Controls.Add(choice);
            }
            // Same export as above, but a failure only sets the error state, without the upload
            // dialog.
            Add(logs, "导出日志", async (s, e) =>
            {
                try
                {
                    ShowSettings(false);
                    Status(L.T("正在导出诊断包…"));
                    var bundle = await System.Threading.Tasks.Task.Run(() =>
                        diagnostics.ExportAsync(BuildDiagnostics("export", "", "", true)));
                    Explorer.Reveal(bundle.FilePath);
                    Status(L.T("诊断包已导出并已在资源管理器中定位。"));
                }
                catch (Exception error) { SetError(error.Message, RecoveryAction.Retry); }
            });
            Add(downloads, "下载", (s, e) =>
            {
                try { Steam.OpenDownloads(SelectedClientPath()); }
                catch (Exception error) { SetError(error.Message, RecoveryAction.Retry); }
            });
            Add(folder, "地图目录", (s, e) => OpenMapFolder());
            Add(invite, "加入 QQ 群", (s, e) => OpenExternal("https://qm.qq.com/q/placeholder"));
            // The filter only offers the two client executables. Writing the chosen path into the
            // text box fires TextChanged, which clears the path error.
            Add(browse, "选择文件…", (s, e) =>
            {
                using (var dialog = new OpenFileDialog
                {
                    Filter = L.T("客户端程序 (steam.exe / steamchina.exe)") + "|steam.exe;steamchina.exe",
                    CheckFileExists = true
                })
                    if (dialog.ShowDialog(DialogOwner) == DialogResult.OK) steamPath.Text = dialog.FileName;
            });
            // Saving stays on the settings page: SaveSettingsAsync checks the path, writes the
            // preferences and inspects the client again.
            Add(save, "保存设置", async (s, e) => await SaveSettingsAsync(false));
            save.Primary = true;
            Add(back, "返回主页", (s, e) => ShowSettings(false));
            Add(readNotes, "查看详情  →", (s, e) => { if (news != null && news.Notes != null) using (var reader = new NotesReader(news)) reader.ShowDialog(DialogOwner); });

            steamPath.BorderStyle = BorderStyle.None; steamPath.BackColor = Theme.Card; steamPath.ForeColor = Theme.Text;
            Controls.Add(steamPath);
            Controls.Add(pathPlaceholder);
            // The placeholder label sits over the text box; clicking it focuses the box, and
            // gaining focus hides it. Losing focus or editing redraws, which decides again whether
            // to show it.
            pathPlaceholder.Click += (s, e) => steamPath.Focus();
            steamPath.GotFocus += (s, e) => pathPlaceholder.Visible = false;
            steamPath.LostFocus += (s, e) => RefreshPresentation();
            steamPath.TextChanged += (s, e) => { pathError = false; RefreshPresentation(); };
            // Forced on in memory even before any save, matching what the save handler stores.
            preferences.UpdateBeforeLaunch = true;
            autoMinimize.Text = "游戏启动后最小化窗口";
            Controls.Add(autoMinimize);
            autoMinimize.Checked = preferences.MinimizeAfterLaunch;
            semanticTexts = new[]
            {
                statusSemantic, progressSemantic, clientSemantic, dotaSemantic,
                mapSemantic, notesSemantic, consequenceSemantic
            };
            foreach (CanvasText text in semanticTexts) text.Bind(this);

            timer.Interval = 1000; timer.Tick += (s, e) => { PollGameAsync(); if (updater != null) updater.Tick(); };
            // Cached notes load synchronously and are marked Offline, so the notes panel has
            // content before any network check.
            CachedNotes cached = new NotesCache(NotesCache.DefaultPath,
                Game.WorkshopId).Load();
            if (cached != null) news = new NotesResult { Notes = cached, Offline = true };
            newsTimer.Interval = 60000;
            newsTimer.Tick += async (s, e) => await RefreshLocalVersion();
            if (!preview)
            {
                // Startup is deferred to the first Shown event so it runs after the window is
                // visible.
                Shown += async (sender, args) => await RunStartupAsync();
                timer.Start();
                newsTimer.Start();
            }
            else
            {
                installation = new Installation { SteamExe = @"C:\Steam\steam.exe", DotaPresent = true, WorkshopPresent = true };
                status = "点击启动将检查地图更新并确认游戏状态。";
            }
            // While a self-update is applying, closing is silently refused until the updater
            // reaches Restarting. While busy, the close is refused too, closing is set and the
            // running operation is asked to cancel.
            FormClosing += (sender, args) =>
            {
                if (UpdaterApplying && updater.Snapshot.State != SelfUpdateState.Restarting)
                {
                    args.Cancel = true;
                    return;
                }
                if (busy)
                {
                    args.Cancel = true; closing = true; if (operation != null) operation.Cancel();
                    status = "正在取消操作并关闭启动器…"; RefreshPresentation();
                }
            };
            if (!preview)
            {
                // Seeded with the error passed in. If building the controller throws, a
                // SelfUpdateError contributes its own code and any other exception becomes
                // CHECK_NETWORK, leaving updater null.
                updaterError = initializationError;
                StartUpdater(skipRelease);
                // Runs whether or not the controller was built, so the update icon reflects either
                // the controller or the stored error.
                UpdateUpdaterUi();
                // Diagnostics exist only outside preview; BuildDiagnostics is handed over as a
                // callback for the controller to call.
                diagnostics = new DiagnosticUploadController(new DiagnosticStore(Preferences.DataDirectory),
                    new HttpDiagnosticTransport(), BuildDiagnostics);
                diagnostics.Changed += UpdateDiagnosticUi;
            }
            // Subscribe first, then apply the language, lay out and set button states, so every
            // control starts in the configured language and the correct enabled state.
            L.Changed += LanguageChanged;
            ApplyLanguage();
            LayoutUi();
            UpdateButtons();
        }
        /// <summary>
        /// Builds the update controller, at start and again when the update action retries after a
        /// failed start.
        /// </summary>
        void StartUpdater(string skipRelease)
        {
            try
            {
                updater = new SelfUpdateController(UpdateDeployment.Current,
                    new HttpUpdateTransport(), System.Reflection.Assembly.GetExecutingAssembly().GetName().Version,
                    Environment.OSVersion.Version, UpdateEnvironment.InstalledFramework(), skipRelease);
                updater.CanApply = CanApplyLauncherUpdate;
                updater.Changed += UpdateUpdaterUi;
                updater.PromptRequested += ShowUpdatePanel;
                // This Close passes FormClosing only once the updater state is Restarting, if
                // an update is applying.
                updater.ExitRequested += () => Close();
            }
            catch (Exception error)
            {
                updaterError = error is SelfUpdateError ? ((SelfUpdateError)error).Code : "CHECK_NETWORK";
                Log.Write("Self-update initialization: " + error);
            }
        }
    }
}

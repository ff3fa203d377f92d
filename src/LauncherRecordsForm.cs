/*
 * A Windows Forms window that shows one player's query results on five pages: match history,
 * ladder standings, hero statistics, ability statistics and recharge records. It gets a
 * PlayerQueryClient in one of three ways: from a short-lived grant issued for the locally active
 * Steam account, from a pasted bearer token, or from a caller through ConnectClientAsync.
 * RefreshAsync then fills a single shared grid for whichever page is selected. Two generation
 * counters keep stale work from writing to the window: steamRevision covers Steam sign-in and
 * revision covers page queries. Every await is followed by a generation check before any UI state
 * changes. A one-second timer expires the client when its credential lapses, and clears everything
 * when the Steam session it was bound to changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelreRa
{
    /// <summary>
    /// The same grid, summary and status labels are reused for every page, so any page switch or
    /// new connection must go through ResetRows and ApplyPage before rows are added.
    /// </summary>
    public sealed class LauncherRecordsForm : ChromeForm
    {
        /// <summary>
        /// One button per page; the array index is the page number used throughout (0 history, 1
        /// ladder, 2 heroes, 3 abilities, 4 recharges).
        /// </summary>
        readonly ArtButton[] tabs = new ArtButton[5];
        readonly ArtButton connect = new ArtButton { Primary = true };
        readonly ArtButton disconnect = new ArtButton();
        readonly ArtButton refresh = new ArtButton();
        readonly ArtButton more = new ArtButton();
        readonly ArtButton close = new ArtButton();
        readonly ArtButton minimize = new ArtButton();
        readonly Label title = new Label(), summary = new Label(), environment = new Label();
        readonly Label status = new Label(), hint = new Label();
        readonly TextBox detail = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            Visible = false
        };
        readonly Label empty = new Label();
        readonly Label steamAccount = new Label();
        /// <summary>
        /// Returns the path of the Steam client currently chosen in settings; it is re-invoked at
        /// each check, so a settings change while the window is open is noticed.
        /// </summary>
        readonly Func<string> selectedSteamClient;
        readonly ILauncherSteamAccounts steamAccounts;
        readonly ILauncherQueryIssuer queryIssuer;
        readonly LauncherSteamAccountMemory accountMemory;
        /// <summary>
        /// Last remembered account for the selected client; it is only shown as an unconfirmed hint
        /// when no active session is found.
        /// </summary>
        LauncherSteamAccountMemory.Entry rememberedSteam;
        readonly bool automaticSteam;
        readonly string queryOrigin;
        /// <summary>
        /// The Steam account a grant was issued for; non-null only after an Active read.
        /// CheckSteamAsync compares against it by reference to detect that a newer sign-in replaced
        /// it.
        /// </summary>
        LauncherSteamAccount localSteam;
        /// <summary>
        /// Cancels the in-flight ConnectSteamAsync; replaced and disposed on each new attempt.
        /// </summary>
        CancellationTokenSource steamLogin;
        /// <summary>
        /// Bumped by every sign-in attempt, disconnect, detected account change and disposal;
        /// continuations from an older value return without touching the UI.
        /// </summary>
        int steamRevision;
        /// <summary>
        /// Stops the timer from starting a second CheckSteamAsync while one is still reading.
        /// </summary>
        bool checkingSteam;
        readonly DateTimePicker start = new DateTimePicker(), end = new DateTimePicker();
        readonly DataGridView grid = new DataGridView();
        readonly Panel access = new Panel();
        readonly Label accessTitle = new Label(), accessHelp = new Label();
        readonly TextBox credential = new TextBox();
        readonly ArtButton authorize = new ArtButton { Primary = true };
        readonly ArtButton dismiss = new ArtButton();
        readonly System.Windows.Forms.Timer expiry = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Keeps the history records that were loaded; each grid row also carries its record in Tag
        /// for the detail pane.
        /// </summary>
        readonly List<PlayerQueryRecord> records = new List<PlayerQueryRecord>();
        /// <summary>
        /// Player ids already shown on the ladder, so an entry repeated across cursor pages is
        /// added only once.
        /// </summary>
        readonly HashSet<int> players = new HashSet<int>();
        PlayerQueryIdentity identity;
        PlayerQueryClient client;
        /// <summary>
        /// Cancellation source for the current RefreshAsync; only one exists at a time.
        /// </summary>
        CancellationTokenSource pending;
        /// <summary>
        /// revision is the query generation counter; rowCount counts appended rows and is capped at
        /// 1000 for "load more".
        /// </summary>
        int revision, page, rowCount;
        /// <summary>
        /// Opaque paging cursors returned by the server; null means start from the newest, or that
        /// no further page exists.
        /// </summary>
        int? historyCursor, rechargeCursor;
        PlayerQueryLeaderboardCursor ladderCursor;
        /// <summary>
        /// Becomes true once any response from the server is accepted (including a 404), which
        /// ConnectAsync uses to report success.
        /// </summary>
        bool busy, hasMore, closing, serverAccepted;
        Image artwork;
        /// <summary>
        /// Completed with true after the first automatic Steam connect attempt finishes, with an
        /// exception if that attempt throws, with false at once when Steam is not used, and
        /// cancelled on disposal.
        /// </summary>
        readonly TaskCompletionSource<bool> initialSteamConnection =
            new TaskCompletionSource<bool>();

        public Task SteamConnection { get { return initialSteamConnection.Task; } }

        /// <summary>
        /// Parameterless form: uses the Steam client from saved preferences, the default account
        /// reader and issuer, and automatic Steam sign-in.
        /// </summary>
        public LauncherRecordsForm()
            : this(
                () => Steam.FindExe(Preferences.Load(Preferences.FilePath).SteamExe),
                null,
                null,
                true,
                "https://records.example")
        {
        }

        public LauncherRecordsForm(Func<string> selectedClient,
            ILauncherSteamAccounts accounts,
            ILauncherQueryIssuer issuer,
            bool useSteam,
            string queryEndpoint = "https://records.example",
            LauncherSteamAccountMemory memory = null)
        {
            // Null arguments fall back to the default client lookup, account reader and issuer, so
            // tests can inject each one separately.
            selectedSteamClient = selectedClient ??
                (() => Steam.FindExe(Preferences.Load(Preferences.FilePath).SteamExe));
            steamAccounts = accounts ?? new WindowsLauncherSteamAccounts();
            queryIssuer = issuer ?? LauncherQueryDeployment.Create(steamAccounts, selectedSteamClient);
            automaticSteam = useSteam;
            queryOrigin = queryEndpoint;
            // A default account memory is created only for real Steam use with the default reader;
            // injected readers get no memory unless one is passed explicitly.
            accountMemory = memory ??
                (useSteam && accounts == null ? LauncherSteamAccountMemory.Default() : null);
            // Without Steam there is no initial connection to wait for, so awaiters of
            // SteamConnection see false immediately.
            if (!useSteam) initialSteamConnection.SetResult(false);
            Text = L.T("战绩中心") + " · DOTA66";
            Icon = Theme.CreateIcon();
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            Font = new Font(Theme.FontName, 10F);
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = new Size(840, 680);
            ClientSize = new Size(1180, 760);
            StartPosition = FormStartPosition.CenterParent;
            DoubleBuffered = true;
            // A missing resource leaves artwork null and OnPaint skips the banner. The image is
            // copied into a new Bitmap so that the stream and the source image can both be
            // disposed here.
            using (Stream stream = GetType().Assembly.GetManifestResourceStream("SelreRa.QueryHeader.jpg"))
            if (stream != null)
            using (Image source = Image.FromStream(stream))
            artwork = new Bitmap(source);
            AddLabel(title, "战绩中心", 26, Theme.Text);
            AddLabel(summary, "每一场对局，都值得回顾。", 11, Theme.Muted);
            AddLabel(environment, "合成测试数据环境 · 非正式玩家战绩", 10, Theme.Gold);
            AddLabel(steamAccount, "正在读取本机Steam账户…", 10, Theme.Text);
            steamAccount.AutoEllipsis = true;
            steamAccount.Visible = useSteam;
            AddLabel(hint, "选择一场对局查看详情", 10, Theme.Muted);
            AddLabel(status, "连接查询授权后加载数据。", 10, Theme.Muted);
            detail.Font = Font;
            detail.BackColor = Theme.Background;
            detail.ForeColor = Theme.Text;
            detail.AccessibleName = L.T("对局详情");
            detail.TabStop = true;
            Controls.Add(detail);
            AddLabel(empty, "连接查询授权后加载数据。", 12, Theme.Muted);
            empty.TextAlign = ContentAlignment.MiddleCenter;
            // Close and minimize are drawn by the form itself, and dragging is done by holding the
            // left button on the title label.
            SetupButton(close, "×", delegate { Close(); });
            close.AccessibleName = L.T("关闭");
            SetupButton(minimize, "—", delegate { WindowState = FormWindowState.Minimized; });
            minimize.AccessibleName = L.T("最小化");
            title.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) NativeWindowHelper.Drag(this);
            };
            string[] names = { "个人战绩", "天梯积分", "英雄统计", "技能统计", "贝币记录" };
            for (int i = 0; i < tabs.Length; i++)
            {
                // Copies the loop index so that each tab's handler captures its own page number
                // rather than the final value of i.
                int target = i;
                tabs[i] = Button(names[i], async delegate { await SelectPageAsync(target); });
                tabs[i].AccessibleRole = AccessibleRole.PageTab;
            }
            // With Steam the connect button re-runs account detection; without it the button opens
            // the token panel.
            SetupButton(connect, useSteam ? "使用Steam账户" : "连接查询", async delegate
            {
                if (automaticSteam) await ConnectSteamAsync(); else ShowAccess(true);
            });
            // Bumping steamRevision before cancelling makes any Steam continuation still in flight
            // drop its result instead of reconnecting after the user disconnected.
            SetupButton(disconnect, "断开", delegate { steamRevision++; if (steamLogin != null) steamLogin.Cancel(); connect.Enabled = true; Disconnect(); });
            SetupButton(refresh, "刷新", async delegate { await RefreshAsync(false); });
            SetupButton(more, "加载更多", async delegate { await RefreshAsync(true); });
            foreach (DateTimePicker picker in new DateTimePicker[] { start, end })
            {
                picker.Format = DateTimePickerFormat.Custom;
                picker.CustomFormat = "yyyy-MM-dd";
                picker.CalendarMonthBackground = Theme.Card;
                Controls.Add(picker);
            }
            // The end date is the current UTC time shifted by eight hours, date part only; start
            // is six days earlier, giving a seven-day inclusive range by default.
            end.Value = DateTime.UtcNow.AddHours(8).Date;
            start.Value = end.Value.AddDays(-6);
            start.AccessibleName = L.T("开始日期");
            end.AccessibleName = L.T("结束日期");
            ConfigureGrid();
            SetupAccess();
            tabs[0].Selected = true;
            // Builds the columns for page 0 before the first layout, so the grid is never shown
            // without headers.
            ApplyPage();
            Resize += delegate { LayoutContent(); };
            // Runs every second. It expires a client whose credential is no longer valid and, in
            // Steam mode, checks that the bound Steam session is still the active one.
            expiry.Tick += async delegate
            {
                if (client != null && !client.CredentialValid) Expire();
                if (automaticSteam && localSteam != null && !checkingSteam)
                    await CheckSteamAsync();
            };
            // The first Steam connect waits until the window is shown, so its status messages are
            // visible; the outcome is reported through SteamConnection.
            if (useSteam)
                Shown += async delegate
                {
                    try
                    {
                        await ConnectSteamAsync();
                        initialSteamConnection.TrySetResult(true);
                    }
                    catch (Exception exception)
                    {
                        initialSteamConnection.TrySetException(exception);
                    }
                };
            expiry.Start();
            LayoutContent();
        }

        /// <summary>
        /// Applies text, colour and size, and adds the label to the form's controls. Every label
        /// gets a transparent background so the painted banner and divider lines show through.
        /// </summary>
        void AddLabel(Label label, string text, float size, Color color)
        {
            label.Text = L.T(text);
            label.ForeColor = color;
            label.Font = new Font(Theme.FontName, size);
            label.BackColor = Color.Transparent;
            Controls.Add(label);
        }

        ArtButton Button(string text, EventHandler handler)
        {
            ArtButton button = new ArtButton();
            SetupButton(button, text, handler);
            return button;
        }

        /// <summary>
        /// The accessible name copies the processed button text, so screen readers hear the same
        /// text that is drawn.
        /// </summary>
        void SetupButton(ArtButton button, string text, EventHandler handler)
        {
            button.Text = L.T(text);
            button.AccessibleName = button.Text;
            button.Font = Font;
            button.Click += handler;
            Controls.Add(button);
        }

        /// <summary>
        /// The grid is read-only with single full-row selection. Selection changes refresh the
        /// detail pane, which only has content on the history page.
        /// </summary>
        void ConfigureGrid()
        {
            grid.BackgroundColor = Theme.Background;
            grid.BorderStyle = BorderStyle.None;
            grid.GridColor = Theme.Border;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersHeight = 48;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Theme.Sidebar,
                ForeColor = Theme.Muted,
                Font = Font,
                Padding = new Padding(8, 0, 0, 0),
                WrapMode = DataGridViewTriState.True
            };
            grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Theme.Background,
                ForeColor = Theme.Text,
                SelectionBackColor = Color.FromArgb(41, 49, 62),
                SelectionForeColor = Theme.Text,
                Padding = new Padding(8, 0, 0, 0),
                Font = Font
            };
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(20, 25, 34);
            grid.RowTemplate.Height = 46;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.AccessibleName = L.T("查询结果");
            grid.SelectionChanged += delegate { UpdateDetail(); };
            Controls.Add(grid);
        }

        /// <summary>
        /// The token panel overlays the grid area. Its controls are children of the panel, so
        /// hiding the panel hides all of them together.
        /// </summary>
        void SetupAccess()
        {
            access.BackColor = Theme.Card;
            Controls.Add(access);
            access.Visible = false;
            accessTitle.Text = L.T("连接短期查询授权");
            accessTitle.ForeColor = Theme.Text;
            accessTitle.Font = new Font(Theme.FontName, 16F);
            access.Controls.Add(accessTitle);
            accessHelp.Text = L.T("粘贴可信后台签发的查询令牌，有效期最多15分钟。仅保存在内存；由服务端验证。当前服务尚未提供自动签发入口。");
            accessHelp.ForeColor = Theme.Muted;
            accessHelp.Font = Font;
            access.Controls.Add(accessHelp);
            credential.UseSystemPasswordChar = true;
            credential.MaxLength = 8192;
            credential.Font = Font;
            credential.BackColor = Theme.Background;
            credential.ForeColor = Theme.Text;
            credential.AccessibleName = L.T("短期查询令牌");
            access.Controls.Add(credential);
            // Enter submits like the authorize button, but is ignored while a query is running so
            // that a second connect cannot start mid-load.
            credential.KeyDown += async delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Return || busy) return;
                e.Handled = true;
                e.SuppressKeyPress = true;
                // The token is read and the box is cleared before the await, so the secret doesn't
                // stay in the text box while connecting.
                string bearer = credential.Text;
                credential.Clear();
                await ConnectAsync(bearer);
            };
            SetupButton(authorize, "验证并连接", async delegate
            {
                string bearer = credential.Text;
                credential.Clear();
                await ConnectAsync(bearer);
            });
            SetupButton(dismiss, "取消", delegate { ShowAccess(false); });
            // Keep keyboard order local to the access panel.
            Controls.Remove(authorize);
            Controls.Remove(dismiss);
            access.Controls.Add(authorize);
            access.Controls.Add(dismiss);
        }

        /// <summary>
        /// Shows or hides the token panel and swaps the grid for it. The empty-state label is shown
        /// only when the panel is hidden and there are no rows. Hiding the panel also wipes any
        /// partially typed token.
        /// </summary>
        void ShowAccess(bool value)
        {
            access.Visible = value;
            grid.Visible = !value;
            empty.Visible = !value && grid.Rows.Count == 0;
            if (value) { access.BringToFront(); credential.Focus(); }
            else { credential.Clear(); connect.Focus(); }
        }

        /// <summary>
        /// Imports a pasted token, builds a client and loads the current page. It returns true only
        /// if the credential is still valid afterwards and the server answered at least once. A
        /// malformed token ends as a status message and false.
        /// </summary>
        public async Task<bool> ConnectAsync(string bearer)
        {
            // Any previous client and its rows are dropped first, so a failed import leaves the
            // window disconnected rather than half switched.
            Disconnect();
            try
            {
                // In Steam mode the token must match the detected local account; a null localSteam
                // is left for ImportForSteam to handle.
                PlayerQueryGrant grant = automaticSteam
                    ? PlayerQueryAccess.ImportForSteam(bearer, localSteam)
                    : PlayerQueryAccess.Import(bearer);
                identity = grant.Account;
                // In Steam mode the client also gets LocalSteamCurrent, so it can check on its own
                // that the same Steam session is still active.
                client = new PlayerQueryClient(queryOrigin, grant, () => identity, 15000,
                    automaticSteam ? LocalSteamCurrent : (Func<bool>)null);
                ShowAccess(false);
                UpdateButtons();
                await RefreshAsync(false);
                return client != null && client.CredentialValid && serverAccepted;
            }
            catch (PlayerQueryException error)
            {
                status.Text = ErrorText(error);
                return false;
            }
        }

        public string SteamAccountText { get { return steamAccount.Text; } }

        /// <summary>Reads the selected local Steam client and requests a short-lived grant.</summary>
        public async Task ConnectSteamAsync()
        {
            // A closing window must not start new Steam work whose continuations would touch
            // disposed controls.
            if (closing) return;
            // Only one sign-in runs at a time: the previous attempt is cancelled, and the new
            // generation number below makes its late results ignored.
            if (steamLogin != null) { steamLogin.Cancel(); steamLogin.Dispose(); }
            steamLogin = new CancellationTokenSource();
            var cancel = steamLogin.Token;
            int generation = ++steamRevision;
            Disconnect();
            localSteam = null;
            connect.Enabled = false;
            steamAccount.Text = L.T("正在读取本机Steam账户…");
            summary.Text = L.T("正在确认Steam登录状态…");
            status.Text = summary.Text;
            UpdateButtons();
            try
            {
                string selected = selectedSteamClient();
                // The remembered account is read before the slow account read, so that
                // ShowSteamLoginRequired can show it if the session turns out to be inactive.
                rememberedSteam = accountMemory == null
                    ? null : accountMemory.Read(selected);
                // The account read runs off the UI thread; the token only stops it from starting
                // if the attempt has already been cancelled.
                LauncherSteamAccount account = await Task.Run(
                    () => steamAccounts.Read(selected, true), cancel);
                // After the await, the window may be closing, or a newer attempt or a disconnect
                // may have superseded this one; in those cases nothing is shown.
                if (closing || generation != steamRevision || cancel.IsCancellationRequested) return;
                if (!account.Active)
                {
                    ShowSteamLoginRequired(account.State);
                    return;
                }
                localSteam = account;
                steamAccount.Text = (string.IsNullOrWhiteSpace(account.PersonaName) ? "Steam" : account.PersonaName)
                    + " · " + account.SteamId;
                // The memory entry is re-read only when Remember reports a change, keeping
                // rememberedSteam in step with what was stored.
                if (accountMemory != null && accountMemory.Remember(account))
                    rememberedSteam = accountMemory.Read(selected);
                connect.Text = L.T("重新检测账号");
                steamAccount.AccessibleName = L.T("当前Steam账户") + ": " + steamAccount.Text;
                status.Text = L.T("正在获取该Steam账户的查询授权…");
                summary.Text = L.T("已识别本机Steam账户");
                UpdateButtons();
                // The grant request can take a network round trip; the account may change while it
                // is pending, which the re-read below detects.
                LauncherQueryAuthorization authorization = await queryIssuer.AuthorizeAsync(account, cancel);
                // Re-read immediately before use: Steam may switch after the network await.
                LauncherSteamAccount current = await Task.Run(
                    () => steamAccounts.Read(selected, false), cancel);
                if (closing || generation != steamRevision || cancel.IsCancellationRequested) return;
                // The grant is used only if the same session key is still active and the selected
                // client has not changed. Otherwise IDENTITY_CHANGED is raised, which clears the
                // Steam identity in the handler below.
                if (!current.Active || current.SessionKey != account.SessionKey
                    || !SameSelectedClient(selected))
                    throw new PlayerQueryException(
                        "IDENTITY_CHANGED", 0, 0);
                // The grant is bound to the account that was read before the request, not to the
                // re-read copy; the two were just checked to share one session key.
                PlayerQueryGrant grant = PlayerQueryAccess.FromAuthority(authorization, account);
                identity = grant.Account;
                client = new PlayerQueryClient(queryOrigin, grant, () => identity,
                    15000, LocalSteamCurrent);
                ShowAccess(false);
                await RefreshAsync(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (PlayerQueryException error)
            {
                if (!closing && generation == steamRevision)
                {
                    status.Text = ErrorText(error);
                    status.ForeColor = Theme.Gold;
                    if (error.Code == "IDENTITY_CHANGED") ClearSteamIdentity();
                    UpdateButtons();
                }
            }
            catch (Exception error)
            {
                // Only file, access, argument and state errors from reading the local account are
                // shown as "cannot read account"; any other exception propagates.
                if (!(error is IOException) && !(error is UnauthorizedAccessException) &&
                    !(error is ArgumentException) && !(error is InvalidOperationException))
                    throw;
                if (!closing && generation == steamRevision)
                {
                    ClearSteamIdentity();
                    status.Text = L.T("无法读取本机Steam账户，请重新检测。");
                    UpdateButtons();
                }
            }
            finally { if (generation == steamRevision) connect.Enabled = true; }
        }

        /// <summary>
        /// Compares the currently selected client path with the one an account was read from. Path
        /// errors count as "not the same", so a broken setting drops the Steam binding instead of
        /// throwing.
        /// </summary>
        bool SameSelectedClient(string bound)
        {
            try { return InstallationPath.Same(selectedSteamClient(), bound); }
            catch (Exception error)
            {
                if (!(error is ArgumentException) && !(error is IOException) &&
                    !(error is UnauthorizedAccessException)) throw;
                return false;
            }
        }

        /// <summary>
        /// Runs synchronously and does a fresh account read on the calling thread. It is false
        /// while closing, with no active account, or after the client selection changed; otherwise
        /// it is true only when the same session key is still active.
        /// </summary>
        bool LocalSteamCurrent()
        {
            LauncherSteamAccount expected = localSteam;
            if (closing || expected == null || !expected.Active ||
                !SameSelectedClient(expected.ClientPath)) return false;
            LauncherSteamAccount current = steamAccounts.Read(expected.ClientPath, false);
            return current.Active && current.SessionKey == expected.SessionKey;
        }

        /// <summary>
        /// Reads the bound client again and, if the account left, changed session or the selection
        /// moved, cancels sign-in, clears all query state and asks for a re-check.
        /// </summary>
        public async Task CheckSteamAsync()
        {
            LauncherSteamAccount expected = localSteam;
            if (expected == null || checkingSteam) return;
            checkingSteam = true;
            try
            {
                // The selection is compared on the UI thread before the background read; the read
                // itself uses the bound path, not the new selection.
                bool sameClient = SameSelectedClient(expected.ClientPath);
                LauncherSteamAccount current = await Task.Run(
                    () => steamAccounts.Read(expected.ClientPath, false));
                // If a new sign-in replaced localSteam during the read, this result describes an
                // old account and is discarded.
                if (closing || !ReferenceEquals(expected, localSteam)) return;
                if (!sameClient || !current.Active || current.SessionKey != expected.SessionKey)
                {
                    // Bumping the generation makes a sign-in still in progress for the old session
                    // discard its result.
                    steamRevision++;
                    if (steamLogin != null) steamLogin.Cancel();
                    ClearSteamIdentity();
                    connect.Enabled = true;
                    status.Text = L.T("Steam账户已变化或退出，旧查询已清空。请重新检测。");
                    UpdateButtons();
                }
            }
            finally { checkingSteam = false; }
        }

        /// <summary>
        /// Drops the client and rows, forgets the local account and shows the login-required state.
        /// </summary>
        void ClearSteamIdentity()
        {
            Disconnect();
            localSteam = null;
            ShowSteamLoginRequired("changed");
        }

        /// <summary>
        /// Shows that sign-in is needed, with the last remembered account as a hint when it still
        /// belongs to the selected client.
        /// </summary>
        void ShowSteamLoginRequired(string state)
        {
            // The remembered client may itself have changed while the window
            // was open. Never present a stale account under the new setting.
            if (rememberedSteam != null && !SameSelectedClient(rememberedSteam.ClientPath))
                rememberedSteam = null;
            summary.Text = L.T("查询个人战绩，需要先确认SteamID");
            steamAccount.Text = rememberedSteam == null
                ? L.T("尚未识别当前Steam账户")
                : L.T("上次账号（尚未确认登录）") + ": " +
                    (string.IsNullOrWhiteSpace(rememberedSteam.PersonaName)
                        ? "Steam" : rememberedSteam.PersonaName) +
                    " · " + rememberedSteam.SteamId;
            steamAccount.AccessibleName = steamAccount.Text;
            connect.Text = L.T("已登录，重新检测");
            status.Text = SteamStateText(state);
            status.ForeColor = Theme.Gold;
            UpdateButtons();
        }

        /// <summary>
        /// Maps an account state to a message: "not_installed" and "changed" have their own text,
        /// and every other state gets the default prompt to open and sign in.
        /// </summary>
        static string SteamStateText(string state)
        {
            return L.T(state == "not_installed"
                ? "未找到所选Steam客户端，请先在启动设置中选择。"
                : state == "changed" ? "请确认所选Steam客户端已登录，再点击“已登录，重新检测”。"
                    : "请先打开所选Steam客户端并登录，再点击“已登录，重新检测”。");
        }

        /// <summary>
        /// Takes an already built client and identity from the caller. No Steam or token checks are
        /// made here; the window only displays what this client returns.
        /// </summary>
        public async Task ConnectClientAsync(PlayerQueryClient queryClient, PlayerQueryIdentity account)
        {
            Disconnect();
            ShowAccess(false);
            identity = account;
            client = queryClient;
            await RefreshAsync(false);
        }

        /// <summary>
        /// Any index outside the five tabs throws. A valid switch cancels the running query, clears
        /// rows and cursors, rebuilds the columns and loads the new page from the start.
        /// </summary>
        public async Task SelectPageAsync(int index)
        {
            if (index < 0 || index >= tabs.Length) throw new ArgumentOutOfRangeException("index");
            CancelPending();
            page = index;
            ResetRows();
            ApplyPage();
            await RefreshAsync(false);
        }

        /// <summary>
        /// Highlights the selected tab and rebuilds the grid columns for the current page. The date
        /// pickers are shown only on the two statistics pages.
        /// </summary>
        void ApplyPage()
        {
            for (int i = 0; i < tabs.Length; i++) { tabs[i].Selected = page == i; tabs[i].Invalidate(); }
            // Pages 2 and 3 are the only ones queried by date range; LayoutContent uses the same
            // test to move the grid below the pickers.
            bool range = page == 2 || page == 3;
            start.Visible = range; end.Visible = range;
            hint.Text = L.T(page == 0 ? "选择一场对局查看详情"
                : page == 1 ? "按当前积分排序 · 列表序号不是实时绝对名次"
                : range ? "按入库业务日统计 · 含首尾最多31天" : "充值金额为人民币元 · 贝币为游戏余额");
            // Each inner array gives the column headers of the page with the same index, so the
            // row values added in RefreshAsync must follow this order.
            string[][] columns = {
                new[] { "结果", "英雄", "击杀 / 死亡 / 助攻", "赛季分", "记录时间" },
                new[] { "列表序号", "玩家", "天梯积分" },
                new[] { "英雄", "上场人次", "胜利 / 有效人次", "胜率", "上场率" },
                new[] { "技能", "上场人次", "胜利 / 有效人次", "胜率", "上场率" },
                new[] { "充值时间", "人民币（元）", "获得贝币", "订单号" }
            };
            grid.Columns.Clear();
            foreach (string name in columns[page])
            {
                int index = grid.Columns.Add(name, L.T(name));
                grid.Columns[index].SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            // Fill weights are relative. For history, 55+155+120+60+125 = 515, so the hero column
            // gets about 30% of the free width.
            if (page == 0)
            {
                grid.Columns[0].FillWeight = 55;
                grid.Columns[1].FillWeight = 155;
                grid.Columns[2].FillWeight = 120;
                grid.Columns[3].FillWeight = 60;
                grid.Columns[4].FillWeight = 125;
            }
            if (page == 0) { grid.Columns[0].MinimumWidth = 90; grid.Columns[2].MinimumWidth = 170; }
            if (page == 1) { grid.Columns[0].FillWeight = 55; grid.Columns[1].FillWeight = 230; grid.Columns[2].FillWeight = 90; }
            // On the statistics pages the name column is widened and the four numeric columns keep
            // the default weight.
            if (range) grid.Columns[0].FillWeight = 230;
            UpdateButtons();
            LayoutContent();
        }

        /// <summary>
        /// Invalidates every running query by bumping revision, then cancels it. busy is cleared at
        /// once because the cancelled query's finally block skips its own cleanup once it is no
        /// longer current.
        /// </summary>
        void CancelPending()
        {
            revision++;
            if (pending != null) { pending.Cancel(); pending.Dispose(); pending = null; }
            busy = false;
        }

        /// <summary>
        /// Clears rows, stored records, ladder duplicates, cursors and the detail pane. The empty
        /// label is shown unless the token panel covers the area.
        /// </summary>
        void ResetRows()
        {
            grid.Rows.Clear(); records.Clear(); players.Clear();
            historyCursor = rechargeCursor = null; ladderCursor = null;
            hasMore = false; rowCount = 0;
            detail.Text = ""; detail.Visible = false;
            empty.Visible = !access.Visible;
        }

        /// <summary>
        /// Cancels queries, disposes the client and resets the UI to its unconnected texts. Steam
        /// state is left alone; callers that also need to forget the account clear localSteam
        /// themselves.
        /// </summary>
        public void Disconnect()
        {
            CancelPending();
            if (client != null) client.Dispose();
            client = null; identity = null; serverAccepted = false;
            ResetRows();
            summary.Text = L.T("每一场对局，都值得回顾。");
            status.Text = L.T("连接查询授权后加载数据。");
            UpdateButtons();
        }

        /// <summary>
        /// Same as Disconnect, but with a status text saying the grant expired.
        /// </summary>
        void Expire()
        {
            Disconnect();
            status.Text = L.T("查询授权已过期或失效，请重新连接。");
        }

        /// <summary>
        /// Recomputes button and empty-label state from client, busy, page and paging data. Call it
        /// after any of these change.
        /// </summary>
        void UpdateButtons()
        {
            bool valid = client != null && client.CredentialValid;
            refresh.Enabled = valid && !busy;
            more.Visible = page == 0 || page == 1 || page == 4;
            // "Load more" applies only to the cursor-paged pages (0, 1, 4), and stops at 1000 rows
            // even if the server has more.
            more.Enabled = valid && !busy && hasMore && rowCount < 1000;
            disconnect.Visible = client != null;
            authorize.Enabled = !busy;
            empty.Text = busy ? L.T("正在查询…") : status.Text;
            empty.Visible = !access.Visible && grid.Rows.Count == 0;
        }

        public int DisplayedRows { get { return grid.Rows.Count; } }
        public string StatusText { get { return status.Text; } }
        public string SummaryText { get { return summary.Text; } }
        public string SteamActionText { get { return connect.Text; } }
        public bool CanLoadMore { get { return more.Enabled; } }

        /// <summary>
        /// Loads the selected page; append=true fetches the next cursor page and adds to the rows,
        /// false starts over. The generation, client and page are captured first. Each await is
        /// followed by Current, so a page switch, disconnect or close during a request drops its
        /// result.
        /// </summary>
        public async Task RefreshAsync(bool append)
        {
            if (closing || client == null) { UpdateButtons(); return; }
            // An expired credential disconnects here instead of sending a request the server would
            // reject.
            if (!client.CredentialValid) { Expire(); return; }
            // An append is silently ignored when nothing is left, the row cap is reached or a
            // query is already running.
            if (append && (!hasMore || rowCount >= 1000 || busy)) return;
            CancelPending();
            int generation = revision;
            PlayerQueryClient active = client;
            int selectedPage = page;
            pending = new CancellationTokenSource();
            CancellationToken cancel = pending.Token;
            busy = true;
            // A full refresh clears rows before the request, so the grid never mixes data from two
            // different loads.
            if (!append) { ResetRows(); summary.Text = L.T("正在查询…"); }
            status.ForeColor = Theme.Muted;
            status.Text = L.T("正在查询…");
            UpdateButtons();
            try
            {
                // The history and recharge pages first load a header figure (win rate or balance).
                // A failure here only changes the summary and does not stop the list query.
                if (!append && (selectedPage == 0 || selectedPage == 4))
                {
                    try
                    {
                        if (selectedPage == 0)
                        {
                            PlayerQueryWinRate rate = await active.WinRateAsync(cancel);
                            if (!Current(generation, active)) return;
                            ShowFreshness(rate.Freshness);
                            summary.Text = L.F("{0} 场对局 · {1} 胜 / {2} 负 · 胜率 {3}", rate.Matches, rate.Wins, rate.Losses, Percent(rate.WinRate));
                            // Unknown outcomes are mentioned only when there are some; Pending is
                            // reported as a subset of them.
                            if (rate.Unknown > 0) summary.Text += " · " + L.F("{0} 场结果未知（含 {1} 场待补齐）", rate.Unknown, rate.Pending);
                        }
                        else
                        {
                            PlayerQueryBalance balance = await active.BalanceAsync(cancel);
                            if (!Current(generation, active)) return;
                            ShowFreshness(balance.Freshness);
                            summary.Text = L.F("可用余额 {0} 贝币 · 仅供查询", balance.Coins.ToString("N0", L.Culture));
                        }
                    }
                    catch (PlayerQueryException error)
                    {
                        if (!Current(generation, active)) return;
                        // If the header request failed because the credential lapsed, the window
                        // expires at once and the list query is skipped.
                        if (!active.CredentialValid) { Expire(); return; }
                        summary.Text = L.T(selectedPage == 0 ? "胜率暂不可用" : "余额暂不可用") + " · " + ErrorText(error);
                    }
                }
                if (selectedPage == 0)
                {
                    PlayerQueryHistoryPage history = await active.HistoryAsync(20, append ? historyCursor : null, cancel);
                    if (!Current(generation, active)) return;
                    foreach (PlayerQueryRecord @record in history.Items) { records.Add(@record); AddRecord(@record); }
                    // A null NextBeforeId means the last page has been reached.
                    historyCursor = history.NextBeforeId; hasMore = historyCursor != null;
                    ShowFreshness(history.Freshness);
                }
                else if (selectedPage == 1)
                {
                    PlayerQueryLeaderboardPage ladder = await active.LeaderboardAsync(30, append ? ladderCursor : null, cancel);
                    if (!Current(generation, active)) return;
                    foreach (PlayerQueryLeaderboardEntry row in ladder.Items)
                        if (players.Add(row.PlayerId)) grid.Rows.Add(++rowCount, row.Nickname, row.SeasonScore.ToString("N0", L.Culture));
                    ladderCursor = ladder.NextCursor; hasMore = ladderCursor != null;
                    ShowFreshness(ladder.Freshness);
                    summary.Text = L.T("当前赛季积分 · 同分按玩家ID排序");
                }
                else if (selectedPage == 2 || selectedPage == 3)
                {
                    // Dates are sent as invariant yyyy-MM-dd strings; an out-of-range span raises
                    // ArgumentException in the catch below.
                    ZenriliaStatisticsRange range = new ZenriliaStatisticsRange(
                        start.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        end.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    ZenriliaStatisticsSnapshot snapshot = selectedPage == 2
                        ? await active.HeroesAsync(range, cancel)
                        : await active.AbilitiesAsync(range, cancel);
                    if (!Current(generation, active)) return;
                    serverAccepted = true;
                    // Rows are sorted by appearances descending, and identifier ascending among
                    // equal counts, so the order stays stable between refreshes.
                    foreach (ZenriliaStatisticsEntry item in snapshot.Items.OrderByDescending(e => e.Appearances).ThenBy(e => e.Identifier))
                        grid.Rows.Add(DisplayName(item.Identifier), item.Appearances.ToString("N0", L.Culture),
                            item.Wins + " / " + item.Valid, Percent(item.WinRate), Percent(item.PickRate));
                    // Statistics are not paged; rowCount is set from the grid so the shared
                    // row-count logic still holds.
                    rowCount = grid.Rows.Count;
                    summary.Text = L.F("{0} 参赛人次 · {1} — {2}", snapshot.Participants.ToString("N0", L.Culture), range.StartDate, range.EndDate);
                    // The interval is in milliseconds, converted to minutes with one decimal;
                    // 300000 ms becomes 5.0 minutes.
                    status.Text = (snapshot.Sync.IsStale ? L.T("统计更新延迟") : L.F("计划更新间隔 {0} 分钟", Math.Round(snapshot.Sync.RefreshIntervalMilliseconds / 60000m, 1)))
                        + " · " + L.T("源数据时间") + " " + LocalTime(snapshot.Sync.SourceReadStartedUtc);
                }
                else
                {
                    PlayerQueryRechargePage payments = await active.RechargesAsync(20, append ? rechargeCursor : null, cancel);
                    if (!Current(generation, active)) return;
                    foreach (PlayerQueryRecharge item in payments.Items)
                    {
                        // Amounts arrive in minor units and are divided by 100; 12345 is shown as
                        // 123.45.
                        grid.Rows.Add(LocalTime(item.RechargedUtc),
                            item.AmountYuan.ToString("N2", L.Culture),
                            item.ShellCoins.ToString("N0", L.Culture), item.OrderId);
                        rowCount++;
                    }
                    rechargeCursor = payments.NextBeforeId; hasMore = rechargeCursor != null;
                    ShowFreshness(payments.Freshness);
                }
                UpdateDetail();
                // The status notes an empty result, or says everything is loaded when a paged page
                // has no further cursor.
                if (grid.Rows.Count == 0) status.Text = L.T("该范围暂无记录。") + "  " + status.Text;
                else if (!hasMore && (page == 0 || page == 1 || page == 4)) status.Text += " · " + L.T("已加载全部记录");
            }
            catch (OperationCanceledException)
            {
                // A newer selection or disposal replaced this request.
            }
            catch (PlayerQueryException error)
            {
                // Errors from a superseded request are ignored; errors from a lapsed credential
                // end the connection.
                if (!Current(generation, active)) return;
                if (!active.CredentialValid)
                {
                    Expire();
                    return;
                }
                // A 404 still counts as the server answering, so ConnectAsync can report the grant
                // as working even for a player with no records.
                if (error.HttpStatus == 404)
                    serverAccepted = true;
                status.Text = ErrorText(error);
                status.ForeColor = Theme.Error;
                if (summary.Text == L.T("正在查询…")) summary.Text = "—";
            }
            catch (ArgumentException)
            {
                // The statistics range check surfaces here; the message asks for a valid span of
                // at most 31 days inclusive.
                if (Current(generation, active)) status.Text = L.T("请选择有效日期，含首尾最多31天。");
            }
            finally
            {
                // Only the current request may clear busy; a superseded one leaves that to the
                // request that replaced it.
                if (Current(generation, active)) { busy = false; UpdateButtons(); }
            }
        }

        /// <summary>
        /// True only while the window is open, no newer query has started and the same client
        /// object is still connected.
        /// </summary>
        bool Current(int generation, PlayerQueryClient active)
        {
            return !closing && generation == revision && ReferenceEquals(client, active);
        }

        /// <summary>
        /// Marks that the server answered and writes the data source, query time and loaded row
        /// count to the status line, plus sync lag when reported.
        /// </summary>
        void ShowFreshness(QueryFreshness freshness)
        {
            serverAccepted = true;
            status.Text = L.T(freshness.Source == "primary" ? "主库查询时间" : "查询库快照")
                + " " + LocalTime(freshness.QueriedUtc) + " · " + L.F("已加载 {0} 条", grid.Rows.Count);
            if (freshness.Sync != null) status.Text += "\n" + (freshness.Sync.IsStale ? L.T("统计更新延迟") + " · " : "")
                + L.T("源数据时间") + " " + LocalTime(freshness.Sync.SourceReadStartedUtc);
        }

        /// <summary>
        /// Adds one history row, tags it with its record for the detail pane, and colours the
        /// result cell by outcome.
        /// </summary>
        void AddRecord(PlayerQueryRecord record)
        {
            ++rowCount;
            string outcome = Outcome(record.Outcome);
            grid.Rows.Add(outcome,
                string.Join(" / ", record.Heroes.Select(DisplayName)),
                record.Kills + " / " + record.Deaths + " / " + record.Assists,
                record.SeasonScore == null ? "—" : record.SeasonScore.Value.ToString("N0", L.Culture),
                LocalTime(record.CreatedUtc));
            grid.Rows[grid.Rows.Count - 1].Tag = record;
            grid.Rows[grid.Rows.Count - 1].Cells[0].Style.ForeColor =
                record.Outcome == PlayerQueryOutcome.Win ? Theme.Mint
                : record.Outcome == PlayerQueryOutcome.Loss ? Theme.Error : Theme.Gold;
        }

        /// <summary>
        /// The Unknown outcome gets the pending label; any value other than Win, Loss and Unknown
        /// gets a separate fallback label.
        /// </summary>
        static string Outcome(PlayerQueryOutcome value)
        {
            return L.T(value == PlayerQueryOutcome.Win ? "胜利"
                : value == PlayerQueryOutcome.Loss ? "失利"
                : value == PlayerQueryOutcome.Unknown ? "待补齐" : "未知");
        }

        /// <summary>
        /// Removes the 14-character hero prefix before the lookup, so "npc_dota_hero_axe" is
        /// resolved as "axe"; other identifiers are passed through unchanged.
        /// </summary>
        public static string DisplayName(string value)
        {
            if (string.IsNullOrEmpty(value)) return "—";
            string key = value.StartsWith("npc_dota_hero_", StringComparison.Ordinal) ? value.Substring(14) : value;
            return HeroNames.Resolve(key);
        }

        /// <summary>
        /// P1 multiplies by 100 and keeps one decimal, so 0.5234 becomes 52.3 with the culture's
        /// percent sign; null shows a dash.
        /// </summary>
        public static string Percent(decimal? value)
        {
            return value == null ? "—" : value.Value.ToString("P1", L.Culture);
        }

        /// <summary>
        /// Converts to the machine's local time before formatting.
        /// </summary>
        static string LocalTime(DateTime utc)
        {
            return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", L.Culture);
        }

        /// <summary>
        /// Shows the selected history record's match, gold, spending, designations and cost
        /// entries. On other pages, or with no record selected, the pane stays hidden and empty.
        /// </summary>
        void UpdateDetail()
        {
            detail.Text = "";
            detail.Visible = false;
            if (page != 0 || grid.SelectedRows.Count == 0) return;
            PlayerQueryRecord record = grid.SelectedRows[0].Tag as PlayerQueryRecord;
            if (record == null) return;
            detail.Visible = true;
            detail.Text = L.T("对局") + " " + (record.MatchId ?? "—") + "   ·   "
                + L.T("局内金币") + " " + record.Golds.ToString("N0", L.Culture) + "   ·   "
                + L.T("贝币消费") + " " + record.MoneyCostTotal.ToString("N2", L.Culture) + "\n"
                + L.T("称号") + " " + (record.Designations.Length == 0 ? "—" : string.Join(" / ", record.Designations)) + "   ·   "
                + "\r\n" + string.Join("\r\n", record.MoneyCostEntries.Select(e => e.Reason + ": " + e.Cost.ToString(L.Culture)));
            // The caret is moved to the start so that a long cost list opens at its first line.
            detail.SelectionStart = 0;
            detail.SelectionLength = 0;
            detail.ScrollToCaret();
        }

        /// <summary>
        /// Maps each known error code to a fixed message, and includes the retry delay for rate
        /// limiting; unknown codes get a generic retry message.
        /// </summary>
        static string ErrorText(PlayerQueryException error)
        {
            switch (error.Code)
            {
                case "INVALID_CREDENTIAL": return L.T("查询令牌格式、范围或有效期不正确。请向可信后台获取新令牌。");
                case "LOCAL_ACCOUNT_UNAVAILABLE": return L.T("尚未识别当前Steam账户");
                case "IDENTITY_CHANGED": return L.T("Steam账户已变化或退出，旧查询已清空。请重新检测。");
                case "AUTHORITY_NOT_CONFIGURED": return L.T("已识别本机Steam账户；后台尚未提供查询授权接口，暂时无法读取该账户的OMG战绩。");
                case "AUTHORITY_UNAVAILABLE": return L.T("Steam账户已识别，查询授权服务暂不可用，请稍后重试。");
                case "CREDENTIAL_REJECTED":
                case "CREDENTIAL_EXPIRED":
                case "CREDENTIAL_UNAVAILABLE": return L.T("查询授权已过期或失效，请重新连接。");
                case "PLAYER_NOT_FOUND": return L.T("该账号暂无玩家资料。可切换页面查看天梯或统计。");
                case "RATE_LIMITED": return L.F("请求过于频繁，请在 {0} 秒后重试。", error.RetryAfterSeconds);
                case "TIMEOUT": return L.T("查询超时，请稍后点击刷新。");
                case "NETWORK_UNAVAILABLE": return L.T("无法连接查询服务，请检查网络后刷新。");
                case "SERVICE_UNAVAILABLE": return L.T("查询服务暂不可用，请稍后刷新。");
                default: return L.T("未能读取有效数据，请刷新重试。");
            }
        }

        /// <summary>
        /// Positions every control from the client size using fixed offsets; it is called on resize
        /// and on page changes because the grid moves down when the date pickers are visible.
        /// </summary>
        void LayoutContent()
        {
            Size area = ClientSize;
            int width = area.Width, height = area.Height;
            const int margin = 24;
            title.SetBounds(margin, 26, width - 290, 48);
            steamAccount.SetBounds(margin, 76, width - 250, 26);
            summary.SetBounds(margin, automaticSteam ? 106 : 88, width - 250,
                automaticSteam ? 36 : 44);
            environment.SetBounds(margin, 142, width - 48, 28);
            close.SetBounds(width - 60, 10, 36, 28);
            minimize.SetBounds(width - 102, 10, 36, 28);
            connect.SetBounds(width - 200, 54, 176, 38);
            disconnect.SetBounds(width - 200, 100, 176, 32);
            // The tab strip is split evenly: a width of 1180 gives (1180-48)/5 = 226 pixels per
            // slot, with each tab drawn 6 pixels narrower.
            int tabWidth = (width - margin * 2) / tabs.Length;
            for (int i = 0; i < tabs.Length; i++) tabs[i].SetBounds(margin + i * tabWidth, 184, tabWidth - 6, 42);
            bool range = page == 2 || page == 3;
            hint.SetBounds(margin, 240, width - 210, 28);
            start.SetBounds(margin, 277, 142, 28);
            end.SetBounds(margin + 156, 277, 142, 28);
            refresh.SetBounds(width - 176, 240, 152, 34);
            // The grid is kept at least 120 pixels tall, even when the window is short enough to
            // push it past the bottom area.
            int gridTop = range ? 321 : 284, gridBottom = height - 150;
            grid.SetBounds(margin, gridTop, width - 48, Math.Max(120, gridBottom - gridTop));
            empty.SetBounds(margin + 24, gridTop + 70, width - 96, Math.Max(80, gridBottom - gridTop - 80));
            empty.BringToFront();
            detail.SetBounds(margin, gridBottom + 12, width - 48, 58);
            status.SetBounds(margin, height - 62, width - 232, 52);
            more.SetBounds(width - 176, height - 58, 152, 36);
            access.SetBounds(margin, 240, width - 48, 272);
            accessTitle.SetBounds(24, 20, access.Width - 48, 36);
            accessHelp.SetBounds(24, 68, access.Width - 48, 58);
            credential.SetBounds(24, 145, access.Width - 48, 30);
            authorize.SetBounds(24, 202, 230, 40);
            dismiss.SetBounds(270, 202, 150, 40);
            Invalidate();
        }

        /// <summary>
        /// Escape closes the token panel when it is open, and is otherwise passed on as usual.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape && access.Visible) { ShowAccess(false); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// After default processing, the result of this message is replaced while the window is in
        /// its normal state. A 7-pixel band on each edge and corner gets its own result code, so
        /// the window can be resized by those edges. Corners are tested before edges.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg != 0x0084 || WindowState != FormWindowState.Normal) return;
            long value = m.LParam.ToInt64();
            // The screen coordinates are packed as two signed 16-bit halves, so negative positions
            // on multi-monitor layouts keep their sign.
            Point point = PointToClient(new Point((short)(value & 0xffff), (short)((value >> 16) & 0xffff)));
            bool left = point.X < 7, right = point.X >= Width - 7, top = point.Y < 7, bottom = point.Y >= Height - 7;
            if (top && left) m.Result = (IntPtr)13;
            else if (top && right) m.Result = (IntPtr)14;
            else if (bottom && left) m.Result = (IntPtr)16;
            else if (bottom && right) m.Result = (IntPtr)17;
            else if (left) m.Result = (IntPtr)10;
            else if (right) m.Result = (IntPtr)11;
            else if (top) m.Result = (IntPtr)12;
            else if (bottom) m.Result = (IntPtr)15;
        }

        /// <summary>
        /// Draws the banner in the top-right corner, at most 620 pixels wide or half the width,
        /// then the two divider lines above the tabs and above the status area.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (artwork != null)
            {
                int width = Math.Min(620, ClientSize.Width / 2);
                Rectangle art = new Rectangle(ClientSize.Width - width, 0, width, 174);
                e.Graphics.DrawImage(artwork, art);
                // A horizontal gradient from opaque background to transparent fades the left edge
                // of the banner into the form.
                using (LinearGradientBrush fade = new LinearGradientBrush(art, Theme.Background, Color.FromArgb(0, Theme.Background), 0f))
                    e.Graphics.FillRectangle(fade, art);
                using (SolidBrush wash = new SolidBrush(Color.FromArgb(80, Theme.Background)))
                    e.Graphics.FillRectangle(wash, art);
            }
            using (Pen pen = new Pen(Theme.Border))
            {
                e.Graphics.DrawLine(pen, 24, 175, ClientSize.Width - 24, 175);
                e.Graphics.DrawLine(pen, 24, ClientSize.Height - 74, ClientSize.Width - 24, ClientSize.Height - 74);
            }
        }

        /// <summary>
        /// On disposal, marks the window as closing, cancels the initial-connection task,
        /// invalidates Steam and query work, stops the timer and releases the client, the token
        /// text and the artwork.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                closing = true;
                // Completes SteamConnection as cancelled unless it already finished, so an awaiter
                // is released when the window closes before signing in.
                initialSteamConnection.TrySetCanceled();
                // Cancel Steam work and suppress every pending continuation before
                // disposing owned resources.
                ++steamRevision;
                if (steamLogin != null)
                {
                    // steamLogin is cleared before cancelling, so that code running as a result of
                    // the cancellation finds no source to cancel or dispose again.
                    CancellationTokenSource login = steamLogin;
                    steamLogin = null;
                    login.Cancel();
                    login.Dispose();
                }
                localSteam = null;
                expiry.Stop();
                expiry.Dispose();
                // Pending queries are cancelled before the client is disposed, and closing is
                // already set, so their continuations return without touching disposed controls.
                CancelPending();
                if (client != null) client.Dispose();
                client = null; identity = null;
                credential.Clear();
                if (artwork != null) artwork.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

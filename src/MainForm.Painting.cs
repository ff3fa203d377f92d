/*
 * Runs the launcher's main form: it picks the client path, handles errors and recovery, opens
 * links, and paints both the full and the compact layouts. Control moves through a small set of
 * shared flags (busy, waitingForGame, running, inspecting, failed) together with status, phase and
 * percent. The entry points check these flags before they start, and the paint methods read them
 * to pick colours, text and progress bars. Each state change is followed by RefreshPresentation,
 * so the screen always shows the latest values.
 */
namespace SelreRa;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;

public sealed partial class MainForm : ChromeForm {
    /// <summary>
    /// Holds the map of the lobby opened last; OpenLobbyAsync sets it and falls back to it when
    /// no map is named.
    /// </summary>
    internal string SelectedLobbyMap { get; set; }

    private string SelectedClientPath() {
        // Lookup order: a saved preference (normalized) first, then the path found during
        // installation resolution, then Steam.FindExe with an empty hint. The first non-empty
        // source wins.
        if (!string.IsNullOrWhiteSpace(preferences.SteamExe)) return Steam.NormalizePath(preferences.SteamExe);
        if (!string.IsNullOrEmpty(installation.SteamExe)) return installation.SteamExe;
        return Steam.FindExe("");
    }

    private Task Inspect() { return InspectClientAsync(false); }


    private void SetError(string message, RecoveryAction recovery = RecoveryAction.Retry) {
        // Every error becomes the footer status and is logged. The recovery action defaults to
        // Retry unless the caller picks another.
        failed = true; status = message; recoveryAction = recovery;
        Log.Write(message);
        UpdateButtons();
        RefreshPresentation();
    }

    private void Recover() {
        // Recovery only acts on a failed, idle launcher. Retry and Refresh actions have no handler
        // here, so the method does nothing for them.
        if (!failed || busy || waitingForGame || UpdaterApplying || inspecting) return;
        if (recoveryAction == RecoveryAction.Settings) {
            ShowSettings(true);
            steamPath.Focus();
            return;
        }
        if (recoveryAction == RecoveryAction.Client) {
            try {
                // If ClientRequested is set it is called with the selected client path. Otherwise the client
                // is shown through Steam unless the form is in preview mode. A failure switches
                // recovery to Settings so the user can fix the path.
                if (ClientRequested != null) {
                    ClientRequested(SelectedClientPath());
                } else if (!preview) Steam.ShowClient(SelectedClientPath());
            } catch (Exception x) { SetError(x.Message, RecoveryAction.Settings); }
        }
    }

    private void OpenExternal(string target) {
        try {
            // If ExternalLinkRequested is set the target is passed to it. Otherwise Steam.Open is used unless the
            // form is in preview mode.
            if (ExternalLinkRequested != null) ExternalLinkRequested(target);
            else if (!preview) Steam.Open(target);
        }
        catch (Exception x) { SetError(x.Message); }
    }

    /// <summary>
    /// Opens the target. Failures are surfaced in the footer.
    /// </summary>
    private void Open(string target) {
        // Unlike OpenExternal, this calls Steam.Open directly, including in preview mode.
        try { Steam.Open(target); }
        catch (Exception x) { SetError(x.Message); }
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // All coordinates below are design units scaled uniformly by unit. The full layout spans
        // about 1018 by 720 of them.
        g.ScaleTransform(unit, unit);

        if (compact) { PaintCompact(g); return; }

        Theme.CardBox(g, new RectangleF(0, 0, 195, 720), Theme.Sidebar, 18);
        // The sidebar card has rounded corners of radius 18. Filling the strip from x 175 to 195
        // covers its right-hand corners so that edge meets the divider at x 195 squarely.
        using (Brush r = new SolidBrush(Theme.Sidebar)) g.FillRectangle(r, 175, 0, 20, 720);
        using (Pen p = new Pen(Theme.Border)) {
            g.DrawLine(p, 195, 20, 195, 700);
            g.DrawLine(p, 220, 57, 1018, 57);
        }
        DrawMark(g, 44, 56, 19, Theme.Gold);
        Theme.TextAt(g, "CYMETIX", 23, Theme.Gold, new RectangleF(78, 35, 110, 32), true);
        Theme.TextAt(g, "对战平台", 10, Theme.Muted, new RectangleF(28, 94, 155, 22));
        Theme.TextAt(g, "DOTA 2  /  CUSTOM GAME", 10, Theme.Muted, new RectangleF(235, 23, 310, 20));
        Theme.TextAt(g, "YOUR BUILD.\nYOUR LEGEND.", 14, Theme.Muted, new RectangleF(27, 488, 150, 53), true);
        Theme.TextAt(g, "技能自由组合\n每一局，都有新可能。", 11, Theme.Muted, new RectangleF(27, 551, 151, 48));
        Theme.TextAt(g, "CYMETIX  ·  v" + UpdateMessages.DisplayVersion(
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version),
            10, Theme.Muted, new RectangleF(27, 678, 157, 20));

        if (settingsPage) PaintSettings(g);
        else PaintHome(g);

        Theme.CardBox(g, new RectangleF(240, 646, 742, 52), Color.FromArgb(21, 26, 35), 10);
        // Status colours: red when failed, gold while busy or waiting, mint when idle. The status
        // line narrows from 706 to 590 when failed.
        Theme.StatusLine(g, status, failed ? Theme.Error : busy || waitingForGame ? Theme.Gold : Theme.Mint,
            failed ? Theme.Error : busy || waitingForGame ? Theme.Text : Theme.Muted,
            new RectangleF(255, 657, failed ? 590 : 706, 30), 6, 19);
        if (busy || waitingForGame) {
            Theme.CardBox(g, new RectangleF(255, 690, 710, 2), Theme.Border, 1);
            // Progress bar width: 710 × percent / 100 with a minimum of 3, or 71 (a tenth of the
            // bar) when percent is negative. Example: 50% gives 355, and 0% gives 3.
            float w = percent >= 0 ? Math.Max(3, 710 * percent / 100f) : 71;
            Theme.CardBox(g, new RectangleF(255, 690, w, 2), Theme.Mint, 1);
        }
        if (preview) Theme.TextAt(g, "界面预览", 9, Theme.Muted, new RectangleF(933, 698, 79, 16));
    }

    private void PaintHome(Graphics g) {
        Theme.TextAt(g, "游戏主页", 23, Theme.Text, new RectangleF(239, 79, 430, 40), true);
        Theme.TextAt(g, "欢迎回来，准备好创造你的下一套传奇组合。", 12, Theme.Muted, new RectangleF(240, 123, 650, 25));

        RectangleF hero = new RectangleF(240, 161, 742, 237);
        using (GraphicsPath card = Theme.Round(hero, 18)) {
            using (LinearGradientBrush b = new LinearGradientBrush(hero,
                Color.FromArgb(37, 39, 43), Color.FromArgb(29, 41, 44), 20)) g.FillPath(b, card);
        }
        DrawHero(g);
        Theme.CardBox(g, hero, Color.FromArgb(175, 30, 36, 41), 18);
        PaintHeroNotes(g, hero);
        // The badge shows the current phase during a launch, a red not-finished label after a
        // failure, and a fixed label otherwise.
        Theme.CardBox(g, new RectangleF(263, 183, 165, 25), failed ? Color.FromArgb(56, 36, 38) : Color.FromArgb(57, 50, 39), 12);
        Theme.TextAt(g, failed ? "启动未完成" : busy || waitingForGame ? phase : "DOTA 2  游廊", 11,
            failed ? Theme.Error : Theme.Gold, new RectangleF(279, 186, 143, 20), true);
        Theme.TextAt(g, "SelreRa", 43, Theme.Text, new RectangleF(260, 218, 453, 65), true);
        // The tagline is drawn only when neither the recover nor the cancel button is visible.
        if (!recover.Visible && !cancel.Visible)
            Theme.TextAt(g, failed ? "操作未完成，请查看下方提示。"
                : running ? "游戏正在运行" : "不被英雄定义，让技能成为你的主场。", 13,
                failed ? Theme.Error : Theme.Muted, new RectangleF(263, 278, 310, 27));
        Theme.TextAt(g, LaunchConsequence, 12, running ? Theme.Gold : Theme.Muted,
            new RectangleF(264, 374, 690, 23));

        Theme.CardBox(g, new RectangleF(240, 415, 491, 132), Theme.Card, 14);
        PaintEnvironment(g);
        Theme.CardBox(g, new RectangleF(747, 415, 235, 132), Theme.Card, 14);
        PaintSteps(g);

        Theme.TextAt(g, "快捷工具", 12, Theme.Muted, new RectangleF(240, 558, 500, 20));
        // The diagnostics note is hidden whenever the diagnostic badge is visible.
        if (!diagnosticBadge.Visible) {
            Theme.TextAt(g, "启动失败将上传脱敏诊断 · 保留 30 天", 11, Theme.Muted,
                new RectangleF(410, 558, 560, 22));
        }
    }

    private void PaintCompact(Graphics g) {
        using (Brush r = new SolidBrush(Theme.Sidebar)) g.FillRectangle(r, 0, 0, 126, 540);
        using (Pen p = new Pen(Theme.Border)) {
            g.DrawLine(p, 126, 14, 126, 526);
            g.DrawLine(p, 144, 54, 760, 54);
        }
        DrawMark(g, 20, 35, 12, Theme.Gold);
        Theme.TextAt(g, "CYMETIX", 16, Theme.Gold, new RectangleF(40, 22, 82, 29), true);
        Theme.TextAt(g, "DOTA 2  /  CUSTOM GAME", 11, Theme.Muted, new RectangleF(144, 20, 172, 22));
        Theme.TextAt(g, "v" + UpdateMessages.DisplayVersion(
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version),
            11, Theme.Muted, new RectangleF(17, 505, 100, 22));
        Theme.TextAt(g, settingsPage ? "启动设置" : "游戏主页", 22, Theme.Text, new RectangleF(144, 62, 440, 37), true);

        if (settingsPage) { PaintCompactSettings(g); }
        else {
            RectangleF hero = new RectangleF(144, 108, 616, 186);
            Theme.CardBox(g, hero, Color.FromArgb(30, 38, 42), 16);
            // The compact hero clips DrawHero to the rounded card and restores the graphics state
            // right away, so later drawing is not clipped.
            GraphicsState s = g.Save();
            using (GraphicsPath path = Theme.Round(hero, 16)) g.SetClip(path);
            DrawHero(g);
            g.Restore(s);
            PaintHeroNotes(g, hero);
            Theme.TextAt(g, "SelreRa", 32, Theme.Text, new RectangleF(160, 124, 292, 47), true);
            Theme.TextAt(g, failed ? "操作未完成，请查看下方提示。"
                : running ? "游戏正在运行" : "不被英雄定义，让技能成为你的主场。", 12,
                failed ? Theme.Error : Theme.Muted, new RectangleF(162, 174, 290, 26));
            Theme.TextAt(g, LaunchConsequence, 12, running ? Theme.Gold : Theme.Muted,
                new RectangleF(162, 266, 580, 25));
            Theme.CardBox(g, new RectangleF(144, 308, 616, 92), Theme.Card, 14);
            PaintEnvironment(g);
            Theme.TextAt(g, "快捷工具", 12, Theme.Muted, new RectangleF(144, 408, 100, 22));
            if (!diagnosticBadge.Visible) Theme.TextAt(g, "失败时自动上传诊断 · 30 天", 11, Theme.Muted, new RectangleF(340, 408, 420, 22));
        }
        Theme.CardBox(g, new RectangleF(144, 493, 616, 34), Color.FromArgb(21, 26, 35), 10);
        Theme.StatusLine(g, status, failed ? Theme.Error : busy || waitingForGame ? Theme.Gold : Theme.Mint,
            failed ? Theme.Error : Theme.Muted, new RectangleF(156, 497, failed ? 475 : 592, 26), 6, 17);
        if (busy || waitingForGame) {
            Theme.CardBox(g, new RectangleF(156, 525, 592, 2), Theme.Border, 1);
            // Same progress rule as the full layout, on a 592-unit bar: the indeterminate width is
            // 59, and the minimum while progressing is 3.
            Theme.CardBox(g, new RectangleF(156, 525, percent >= 0 ? Math.Max(3, 592 * percent / 100f) : 59, 2), Theme.Mint, 1);
        }
    }

    private void PaintCompactSettings(Graphics g) {
        Theme.CardBox(g, new RectangleF(144, 108, 616, 204), Theme.Card, 14);
        Theme.TextAt(g, "客户端路径", 14, Theme.Text, new RectangleF(160, 120, 580, 25), true);
        using (Pen p = new Pen(Theme.Border)) g.DrawLine(p, 160, 185, 594, 185);
        Theme.TextAt(g, pathError ? pathErrorMessage : "留空自动检测；仅检测失败时手动选择客户端。", 12, pathError ? Theme.Error : Theme.Muted, new RectangleF(162, 191, 580, 35));
        Theme.TextAt(g, "启动前确认地图为最新版；版本一致时无需重复下载。", 11, Theme.Muted,
            new RectangleF(162, 270, 580, 36));
        Theme.CardBox(g, new RectangleF(144, 324, 616, 114), Theme.Card, 14);
        Theme.TextAt(g, "日志与诊断", 14, Theme.Text, new RectangleF(160, 332, 580, 25), true);
        Theme.TextAt(g, "失败时自动上传脱敏诊断；保留 30 天，日志最多 1 MB。", 11, Theme.Muted,
            new RectangleF(160, 359, 584, 34));
    }

    private void PaintSteps(Graphics g) {
        Theme.TextAt(g, "一键启动流程", 13, Theme.Text, new RectangleF(767, 433, 195, 24), true);
        // Phases compared against these literal strings count as preflight and highlight step 0.
        bool preflight = phase == "准备启动" || phase == "正在准备 Dota 2"
            || phase == "正在结束 Dota 2" || phase == "正在连接 Steam"
            || phase == "等待客户端登录";
        // Step highlight: 2 while entering the game or waiting for it, 0 in preflight, 1 for any
        // other busy phase, and -1 (nothing lit) when idle.
        int active = phase == "正在进入游戏" || waitingForGame ? 2 : preflight ? 0 : busy ? 1 : -1;
        // The first step's label changes to the closing-Dota text while an existing game is being
        // closed.
        string[] items = { phase == "正在结束 Dota 2" ? "正在结束 Dota 2" : "检查 / 复用游戏", "检查并更新地图", "进入 SelreRa" };
        for (int i = 0; i < items.Length; i++) {
            int top = 469 + i * 24; Color c = active == i ? Theme.Mint : Theme.Muted;
            Theme.TextAt(g, (i + 1).ToString("D2"), 10, c, new RectangleF(768, top, 28, 20), true, true, true);
            Theme.TextAt(g, items[i], 11, c, new RectangleF(799, top, 170, 20), active == i, true, true);
        }
    }

    private void PaintEnvironment(Graphics g) {
        Theme.TextAt(g, "游戏环境", 13, Theme.Text,
            compact ? new RectangleF(162, 315, 220, 22) : new RectangleF(260, 433, 220, 22), true);
        // The client counts as installed exactly when the resolved SteamExe is non-empty. Dota
        // shows as good while running even if it is not detected as installed.
        DrawEnvironment(g, Steam.ClientName(installation.SteamExe), installation.SteamExe != "" ? "客户端已安装" : "未找到客户端", installation.SteamExe != "", compact ? 162 : 262);
        DrawEnvironment(g, "Dota 2", running ? "运行中" : installation.DotaPresent ? "已安装" : "未安装", installation.DotaPresent || running, compact ? 361 : 421);
        string map = MapState();
        // The map is ready when it is present and either no news has loaded yet or the local
        // version does not need an update for the current notes.
        bool mapReady = installation.WorkshopPresent && (news == null || !localVersion.NeedsUpdate(news.Notes));
        DrawEnvironment(g, "SelreRa", map, mapReady, compact ? 560 : 572);
    }

    // One shared environment renderer keeps compact and full layouts identical
    // except for the absolute centres supplied by PaintEnvironment.
    private void DrawEnvironment(Graphics g, string name, string text, bool good, int x) {
        Theme.TextAt(g, name, 11, Theme.Muted, new RectangleF(x, compact ? 341 : 470, 180, 20));
        // Good states use a mint marker, others gold. The compact layout uses lower rows and wider
        // status boxes (188 against 153).
        Theme.StatusLine(g, text, good ? Theme.Mint : Theme.Gold, Theme.Text,
            new RectangleF(x, compact ? 365 : 499, compact ? 188 : 153, 28), 5, 13);
    }

    private void PaintHeroNotes(Graphics g, RectangleF hero) {
        GraphicsState saved = g.Save();
        using (GraphicsPath clip = Theme.Round(hero, 18)) g.SetClip(clip);
        // The notes panel covers the right 58% of the hero card, starting at 42% of its width. The
        // bottom 65 units fade to near-opaque so the text stays readable over the artwork.
        RectangleF panel = new RectangleF(hero.X + hero.Width * .42f, hero.Y,
            hero.Width * .58f, hero.Height);
        using (LinearGradientBrush fill = new LinearGradientBrush(panel,
            Color.FromArgb(240, 30, 38, 42), Color.FromArgb(205, 30, 38, 42), 0f))
            g.FillRectangle(fill, panel);
        RectangleF notes = new RectangleF(panel.X, hero.Bottom - 65f, panel.Width, 65);
        using (LinearGradientBrush fade = new LinearGradientBrush(notes,
            Color.FromArgb(0, 30, 38, 42), Color.FromArgb(245, 30, 38, 42), 90))
            g.FillRectangle(fade, notes);

        WorkshopNotes current = news == null ? null : news.Notes;
        // The header shows the local update date as MM.dd and then a sync state. The checking
        // state takes priority over offline, and offline over change notes that are unavailable.
        string state = current == null ? "STEAM WORKSHOP"
            : "工坊更新 " + WorkshopNotes.LocalDate(current.UpdatedUnix).ToString("MM.dd") + "  ·  " +
            (refreshingNews ? "正在检查" : news.Offline ? "离线缓存"
            : news.ChangesUnavailable ? "说明已同步" : "已同步");
        // The compact header drops the prefix and the notes-unavailable case, leaving date plus
        // checking, offline or synced.
        if (compact && current != null) {
            state = WorkshopNotes.LocalDate(current.UpdatedUnix).ToString("MM.dd") + " · " +
                (refreshingNews ? L.T("正在检查") : news.Offline ? L.T("离线缓存") : L.T("已同步"));
        }
        Theme.TextAt(g, state, 11, Theme.Muted,
            compact ? new RectangleF(464, 124, 150, 22)
                    : new RectangleF(595, 190, 238, 22));
        Theme.TextAt(g, "公告与公开说明", compact ? 13 : 15, Theme.Text,
            compact ? new RectangleF(464, 151, 278, 25)
                    : new RectangleF(595, 222, 348, 26), true);
        // Without notes, the copy shows a syncing message while refreshing and a fallback message
        // otherwise. With notes, it gets a summary whose second argument is true only when the
        // change notes are current and available.
        string copy = current == null
            ? refreshingNews ? "正在同步最新说明…" : "暂时无法读取，可前往工坊查看原文。"
            : NotesText.CardSummary(
                current, current.ChangesCurrent && !news.ChangesUnavailable);
        string important = current == null ? "" :
            NotesText.Important(NotesText.FromBbCode(current.Description));
        // The compact layout shows the important line, in gold, in place of the summary. The full
        // layout shrinks the summary box from 105 to 66 to fit the important line drawn below it.
        string primary = compact && important != "" ? important : copy;
        Theme.TextAt(g, primary, 13,
            compact && important != "" ? Theme.Gold : Color.FromArgb(193, 204, 215),
            compact ? new RectangleF(464, 180, 278, 46)
                    : new RectangleF(595, 254, 354,
                        important == "" ? 105 : 66),
            false, current == null);
        // The important line is added only when the summary does not already contain it, so it is
        // never shown twice.
        if (!compact && important != "" && !copy.Contains(important)) {
            Theme.TextAt(g, important, 12, Theme.Gold,
                new RectangleF(595, 335, 354, 37), false, false);
        }
        g.Restore(saved);
    }

    private static void DrawMark(Graphics g, float x, float y, float r, Color color) {
        using (Pen pen = new Pen(color, 1.6f)) {
            // Draws a diamond with its points at distance r from the centre, plus a slash from (x
            // − r/3, y + r/2) to (x + r/3, y − r/2).
            g.DrawPolygon(pen, new[] { new PointF(x, y - r), new PointF(x + r, y),
                new PointF(x, y + r), new PointF(x - r, y) });
            g.DrawLine(pen, x - r / 3, y + r / 2, x + r / 3, y - r / 2);
        }
    }

    private void DrawHero(Graphics g) {
        float cx = compact ? 661 : 861, cy = compact ? 198 : 260;
        // Six stacked ellipses at alpha 5 have radii from 93 (i = 6) down to 53 (i = 1). The
        // overlaps build a glow that gets denser toward the centre.
        for (int i = 6; i > 0; i--) using (Brush b = new SolidBrush(Color.FromArgb(5, Theme.Mint))) g.FillEllipse(b, cx - 45 - i * 8, cy - 45 - i * 8, 90 + i * 16, 90 + i * 16);
        using (Pen p = new Pen(Color.FromArgb(62, Theme.Mint), 1)) { g.DrawEllipse(p, cx - 75, cy - 75, 150, 150); g.DrawEllipse(p, cx - 88, cy - 88, 176, 176); }
        using (Pen p = new Pen(Color.FromArgb(134, Theme.Gold), 2)) { g.DrawArc(p, cx - 88, cy - 88, 176, 176, 195, 55); g.DrawArc(p, cx - 75, cy - 75, 150, 150, 22, 73); }
        DrawMark(g, cx, cy, 51, Theme.Gold); DrawMark(g, cx, cy, 37, Theme.Mint);
        for (int i = 0; i < 4; i++) {
            // Four small tiles sit at 45°, 135°, 225° and 315°, 98 units from the centre,
            // alternating gold and mint marks.
            double a = i * Math.PI / 2 + Math.PI / 4;
            float x = cx + (float)Math.Cos(a) * 98, y = cy + (float)Math.Sin(a) * 98;
            Theme.CardBox(g, new RectangleF(x - 17, y - 17, 34, 34), Color.FromArgb(30, 40, 43), 8);
            DrawMark(g, x, y, 8, i % 2 == 0 ? Theme.Gold : Theme.Mint);
        }
    }

    private void PaintSettings(Graphics g) {
        Theme.TextAt(g, "启动设置", 23, Theme.Text, new RectangleF(239, 79, 600, 40), true);
        Theme.TextAt(g, "按照你的习惯，准备好每一次启动。", 12, Theme.Muted, new RectangleF(240, 124, 680, 24));
        Theme.CardBox(g, new RectangleF(240, 175, 742, 237), Theme.Card, 16);
        Theme.TextAt(g, "客户端路径", 14, Theme.Text, new RectangleF(261, 196, 600, 26), true);
        using (Pen p = new Pen(Theme.Border)) g.DrawLine(p, 262, 282, 794, 282);
        Theme.TextAt(g, pathError ? pathErrorMessage : "留空自动检测；仅检测失败时手动选择客户端。", 12, pathError ? Theme.Error : Theme.Muted, new RectangleF(262, 291, 698, 35));
        Theme.TextAt(g, "启动前确认地图为最新版；版本一致时无需重复下载。", 11, Theme.Muted,
            new RectangleF(262, 370, 698, 26));

        Theme.CardBox(g, new RectangleF(240, 426, 742, 165), Theme.Card, 16);
        Theme.TextAt(g, "日志与诊断", 15, Theme.Text, new RectangleF(262, 444, 650, 27), true);
        // The diagnostics text follows the AutoDiagnostics preference.
        Theme.TextAt(g, preferences.AutoDiagnostics
            ? "启动失败会自动上传一次脱敏诊断，保留 30 天。"
            : "出现问题时可手动上传脱敏日志。",
            11, Theme.Muted, new RectangleF(262, 476, 698, 24));
        Theme.TextAt(g, "日志总量最多 1 MB；报告码可发到 QQ 群 123456789。",
            11, Theme.Muted, new RectangleF(262, 502, 698, 24));
    }
    protected override void Dispose(bool disposing) {
        if (disposing) {
            // Cancelling newsLifetime and operation lets any pending RefreshNews or LaunchAsync awaits end
            // through their cancellation paths instead of working on a disposed form.
            shellControllerClosed = true;
            if (recordsWindow != null) recordsWindow.Close();
            L.Changed -= LanguageChanged;
            timer.Dispose();
            newsTimer.Dispose();
            newsLifetime.Cancel();
            if (operation != null) operation.Cancel();
            if (updatePanel != null) updatePanel.Dispose();
            if (updater != null) updater.Dispose();
            if (diagnosticPanel != null) diagnosticPanel.Dispose();
            if (diagnostics != null) {
                // The Changed handler is removed before disposal so diagnostics cannot call back
                // into this form.
                diagnostics.Changed -= UpdateDiagnosticUi;
                diagnostics.Dispose();
            }
        }
        base.Dispose(disposing);
        if (disposing) {
            // The cached fonts are disposed only after base.Dispose has disposed the child
            // controls that may still use them.
            foreach (Font font in controlFonts.Values) font.Dispose();
            controlFonts.Clear();
        }
    }

    Task<bool> ProtocolPromptAsync(string title, string message, string accept, string cancel) {
        // The themed prompt is used when the shell window is available. Otherwise a MessageBox is
        // shown.
        if (shellEnabled && recordsWindow != null && !recordsWindow.IsDisposed)
            return SteamProtocolPrompt.ShowAsync(recordsWindow.ContentRoot,
                title, message, accept, cancel);
        var result = MessageBox.Show(DialogOwner, message, title,
            cancel == null ? MessageBoxButtons.OK : MessageBoxButtons.YesNo,
            MessageBoxIcon.Information,
            cancel == null ? MessageBoxDefaultButton.Button1 : MessageBoxDefaultButton.Button2);
        // A null cancel label shows a single OK button, and the result is always true. Otherwise
        // Yes/No is shown with No as the default, and only Yes returns true.
        return Task.FromResult(cancel == null || result == DialogResult.Yes);
    }
}

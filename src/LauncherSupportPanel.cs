/*
 * Builds a help panel that shows the state of a diagnostic upload held by the main window's
 * support controller. The player can draft a description and contact, then upload, cancel, export
 * logs or copy report codes and error text. The constructor lays out a framed grid with a heading,
 * a scrolling workspace and a footer, writes draft text back to the owner, and subscribes Refresh
 * to controller changes, owner shell changes and a one-second timer. Refresh is the one place that
 * derives every label, glyph, enabled state and the recent-report list from current state, so it
 * can run repeatedly. Dispose must be called to stop the timer and detach those subscriptions.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SelreRa {
internal sealed class LauncherSupportPanel : Grid, IDisposable {
    /// <summary>
    /// Shared static brushes are built through B, which freezes them, so one instance can serve
    /// every element of every panel.
    /// </summary>
    private static readonly Brush Ink = B("#F1EEE8");
    private static readonly Brush Muted = B("#B0AFB5");
    private static readonly Brush Gold = B("#DFBF80");
    private static readonly Brush Line = B("#24FFFFFF");
    private readonly MainForm owner;
    private readonly DiagnosticUploadController controller;
    /// <summary>
    /// Ticks once a second so the retry countdown and progress keep moving even when no change
    /// event arrives.
    /// </summary>
    private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    private readonly TextBox description = Input(false);
    private readonly TextBox contact = Input(false);
    /// <summary>
    /// The error and code boxes are read-only TextBoxes rather than TextBlocks, so the player can
    /// still select and copy their text by hand.
    /// </summary>
    private readonly TextBox error = Input(true);
    private readonly TextBox code = Input(true);
    private readonly TextBlock state = Text("", 15, Ink), timing = Text("", 13, Muted), feedback = Text("", 13, Muted);
    private readonly ProgressBar progress = new ProgressBar {
        Height = 3, Maximum = 100, Foreground = Gold, Background = Line, BorderThickness = new Thickness(0)
    };
    private readonly StackPanel history = new StackPanel();
    private readonly DockPanel codeRow;
    private readonly Border stateMark = new Border {
        Width = 42, Height = 42, CornerRadius = new CornerRadius(8), Background = B("#32333A"),
        VerticalAlignment = VerticalAlignment.Top
    };
    private readonly Button upload, cancel, export;
    private readonly Button copy;
    /// <summary>
    /// Copy calls the clipboard through this delegate; any exception it throws is caught there and
    /// reported in the feedback line.
    /// </summary>
    private Action<string> copyText = System.Windows.Clipboard.SetText;
    /// <summary>
    /// Signature of the recent-report list last drawn; it starts null so the first Refresh always
    /// builds the list, even when the key is empty.
    /// </summary>
    private string historyKey;
    /// <summary>
    /// Name of the glyph now in stateMark, kept so the glyph element is recreated only when the
    /// name changes.
    /// </summary>
    private string stateGlyph;
    private bool disposed;
    /// <summary>
    /// Holds the failure text passed at construction; the error box is only filled and shown when
    /// that text was non-empty.
    /// </summary>
    internal string Failure { get { return error.Text; } }
    /// <summary>
    /// main.SupportController may be null, and every use of controller checks for that; close runs
    /// from both the dismiss button and Escape.
    /// </summary>
    internal LauncherSupportPanel(MainForm main, string failure, Action close) {
        owner = main; controller = main.SupportController;
        Background = ElectronDesktopTheme.Ground;
        Grid frame = new Grid();
        Border surface = new Border {
            Background = B("#202126"), BorderBrush = ElectronDesktopTheme.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), MaxWidth = 900, Margin = new Thickness(20, 0, 20, 20), Padding = new Thickness(24),
            Child = frame
        };
        Children.Add(surface);
        frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        frame.RowDefinitions.Add(new RowDefinition());
        frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        DockPanel heading = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        Button dismiss = ActionButton("关闭诊断", close);
        dismiss.Content = LauncherGlyphs.Create("close", 18, Ink); dismiss.Width = 36; dismiss.Padding = new Thickness(6);
        dismiss.ToolTip = L.T("关闭诊断");
        DockPanel.SetDock(dismiss, Dock.Right);
        heading.Children.Add(dismiss);
        FrameworkElement headingMark = LauncherGlyphs.Create("help", 23, Gold);
        headingMark.Margin = new Thickness(0, 0, 12, 0);
        heading.Children.Add(headingMark);
        heading.Children.Add(Text(L.T("问题报告与日志"), 22, Ink, true));
        frame.Children.Add(heading);
        Grid workspace = new Grid();
        workspace.ColumnDefinitions.Add(new ColumnDefinition());
        workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        workspace.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        workspace.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        StackPanel evidence = new StackPanel();
        workspace.Children.Add(evidence);
        StackPanel compose = new StackPanel();
        Border composeSurface = new Border {
            Background = B("#292A30"), CornerRadius = new CornerRadius(8), Padding = new Thickness(18),
            Margin = new Thickness(24, 0, 0, 0), Child = compose
        };
        Grid.SetColumn(composeSurface, 1);
        workspace.Children.Add(composeSurface);
        // Horizontal scrolling is disabled so wrapped text takes the viewport width instead of
        // growing sideways.
        ScrollViewer workspaceScroll = new ScrollViewer {
            Content = workspace, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 12, 0)
        };
        Grid.SetRow(workspaceScroll, 1);
        frame.Children.Add(workspaceScroll);

        StackPanel statusContent = new StackPanel();
        Grid stateRow = new Grid();
        stateRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
        stateRow.ColumnDefinitions.Add(new ColumnDefinition());
        stateRow.Children.Add(stateMark);
        StackPanel stateText = new StackPanel();
        Grid.SetColumn(stateText, 1); stateRow.Children.Add(stateText);
        stateText.Children.Add(Text(L.T("本次诊断"), 18, Ink, true));
        state.Margin = new Thickness(0, 8, 0, 12); stateText.Children.Add(state);
        statusContent.Children.Add(stateRow);
        statusContent.Children.Add(progress);
        evidence.Children.Add(new Border {
            Background = B("#292A30"), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18), Child = statusContent
        });
        codeRow = new DockPanel {
            Margin = new Thickness(0, 8, 0, 8)
        };
        // Reads the controller's current result at click time rather than a captured code, and
        // copies nothing unless that result succeeded.
        copy = ActionButton("复制报告码", () => { if (controller != null && controller.Result != null && controller.Result.Success) Copy(controller.Result.Code); });
        DockPanel.SetDock(copy, Dock.Right);
        codeRow.Children.Add(copy);
        code.FontSize = 28; code.Foreground = Gold; code.BorderThickness = new Thickness(0);
        code.Background = Brushes.Transparent; code.Padding = new Thickness(0);
        AccessibleName(code, "本次报告码");
        codeRow.Children.Add(code);
        statusContent.Children.Add(codeRow);
        statusContent.Children.Add(timing);
        // The error heading, copy button and box are added only when a failure was supplied, so
        // otherwise the evidence column holds just status and history.
        if (!string.IsNullOrEmpty(failure)) {
            DockPanel errorHeading = new DockPanel { Margin = new Thickness(0, 24, 0, 0) };
            Button copyError = ActionButton("复制错误信息", () => Copy(error.Text));
            DockPanel.SetDock(copyError, Dock.Right); errorHeading.Children.Add(copyError);
            errorHeading.Children.Add(Text(L.T("完整错误信息"), 14, Muted, true));
            evidence.Children.Add(errorHeading);
            error.Text = failure; error.AcceptsReturn = true; error.TextWrapping = TextWrapping.Wrap;
            error.MaxHeight = 160; error.MinHeight = 70;
            error.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; error.Margin = new Thickness(0, 8, 0, 0);
            AccessibleName(error, "完整错误信息"); evidence.Children.Add(error);
        }
        TextBlock noteTitle = Text(L.T("问题描述（选填）"), 16, Ink, true);
        noteTitle.Margin = new Thickness(0, 0, 0, 12); compose.Children.Add(noteTitle);
        description.MaxLength = 1000; description.AcceptsReturn = true;
        description.TextWrapping = TextWrapping.Wrap; description.Height = 136;
        description.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // Restoring from the owner's draft lets typed text survive closing and reopening the
        // panel.
        description.Text = owner.SupportDraft.Description;
        AccessibleName(description, "问题描述（选填）"); compose.Children.Add(description);
        TextBlock contactTitle = Text(L.T("联系方式（选填）"), 14, Ink);
        contactTitle.Margin = new Thickness(0, 20, 0, 8); compose.Children.Add(contactTitle);
        contact.MaxLength = 64; contact.Text = owner.SupportDraft.Contact;
        AccessibleName(contact, "联系方式（选填）"); compose.Children.Add(contact);
        // These handlers are attached after the draft text is restored above, so that restore does
        // not write the same values back.
        description.TextChanged += (_, __) => owner.SupportDraft.Description = description.Text;
        contact.TextChanged += (_, __) => owner.SupportDraft.Contact = contact.Text;
        // Switches to one column below 720 pixels of frame width; at 700 the side column collapses
        // to 0, the compose card moves under the evidence column with a top margin instead of a
        // left one, and the description shrinks to 80.
        Action adapt = () => {
            bool narrow = frame.ActualWidth < 720;
            workspace.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(300);
            Grid.SetColumn(composeSurface, narrow ? 0 : 1);
            Grid.SetRow(composeSurface, narrow ? 1 : 0);
            composeSurface.Margin = narrow ? new Thickness(0, 24, 0, 0) : new Thickness(24, 0, 0, 0);
            description.Height = narrow ? 80 : 100;
        };
        // Also run on Loaded because ActualWidth is 0 before the first layout pass; after that,
        // the 100 or 80 height replaces the 136 set above.
        SizeChanged += (_, __) => adapt();
        Loaded += (_, __) => adapt();

        TextBlock historyTitle = Text(L.T("最近报告"), 18, Ink, true);
        historyTitle.Margin = new Thickness(0, 24, 0, 12);
        evidence.Children.Add(historyTitle); evidence.Children.Add(history);
        StackPanel footer = new StackPanel();
        Border footerSurface = new Border {
            BorderBrush = ElectronDesktopTheme.Line, BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 12, 0, 0), Margin = new Thickness(0, 12, 0, 0),
            Child = footer
        };
        Grid.SetRow(footerSurface, 2); frame.Children.Add(footerSurface);
        feedback.Visibility = Visibility.Collapsed; feedback.Margin = new Thickness(0, 0, 0, 6);
        footer.Children.Add(feedback);
        TextBlock privacyNote = Text(L.T("上传启动器日志、系统和客户端环境；不含密码或账号名。保留 30 天。"), 13, Muted);
        privacyNote.Margin = new Thickness(0, 0, 0, 4);
        footer.Children.Add(privacyNote);
        // The wording depends on whether the shell uploads automatically after a failed start.
        TextBlock policyNote = Text(L.T(owner.ShellAutoDiagnostics
            ? "启动失败会自动上传一次；问题描述和联系方式仅在手动上传时填写。"
            : "出现问题时可手动上传脱敏日志。"), 13, Muted);
        policyNote.Margin = new Thickness(0, 0, 0, 12);
        footer.Children.Add(policyNote);
        WrapPanel actions = new WrapPanel();
        // Only clears feedback and awaits the owner; the panel's status is updated by the
        // controller's Changed events and the timer, not here.
        upload = ActionButton("上传诊断", async delegate {
            feedback.Text = "";
            await owner.UploadSupportAsync(description.Text, contact.Text);
        });
        upload.Style = ElectronDesktopTheme.Style("PrimaryButton");
        cancel = ActionButton("取消上传", delegate { if (controller != null) controller.Cancel(); });
        export = ActionButton("导出日志", async delegate { await owner.ExportSupportAsync(); });
        export.Style = ElectronDesktopTheme.Style("Button");
        actions.Children.Add(upload); actions.Children.Add(cancel); actions.Children.Add(export);
        footer.Children.Add(actions);
        // PreviewKeyDown tunnels, so Escape closes the panel even while a text box has focus;
        // marking it handled stops it from going further.
        PreviewKeyDown += (sender, e) => {
            if (e.Key == Key.Escape) { e.Handled = true; close(); }
        };
        // Every subscription made here is removed in Dispose; Refresh is called once at the end so
        // the panel shows the current state before the first tick.
        if (controller != null) controller.Changed += Refresh;
        owner.ShellChanged += Refresh;
        timer.Tick += (_, __) => Refresh(); timer.Start(); Refresh();
        Loaded += delegate { dismiss.Focus(); };
    }
    /// <summary>
    /// Recomputes the whole panel from one read of controller state; it is idempotent, so redundant
    /// calls from events and the timer do no harm.
    /// </summary>
    private void Refresh() {
        // Also stops a Refresh that was queued with BeginInvoke before disposal from touching the
        // panel afterwards.
        if (disposed) return;
        // Change events may arrive off the UI thread; in that case the call is re-queued onto the
        // dispatcher and this call ends.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(Refresh)); return; }
        bool busy = controller != null && controller.Busy;
        DiagnosticResult result = controller == null ? null : controller.Result;
        bool success = result != null && result.Success;
        // Message priority: no controller, then uploading with percent, then no result yet, then
        // success, else the result's own message.
        string message = controller == null ? L.T("诊断服务暂不可用，可导出日志。")
            : busy ? L.F("正在上传诊断 · {0}%", controller.Progress)
            : result == null ? L.T("诊断包含最近日志和基本环境信息，游戏文件不会上传。")
            : success ? L.T("诊断已上传。请将报告码发到 QQ 群 123456789，并描述问题。") : L.T(result.Message);
        state.Text = message;
        state.Foreground = result != null && !success && !result.Cancelled ? B("#ED9CA4") : Ink;
        // Busy shows refresh and success shows check; a failure that was not cancelled shows help,
        // and no result or a cancelled one shows document.
        string glyph = busy ? "refresh" : success ? "check" : (result != null && !result.Cancelled ? "help" : "document");
        if (stateGlyph != glyph) {
            stateGlyph = glyph;
            // Colour is picked together with the glyph, and each glyph name has only one colour in
            // the states that reach it, so caching by name alone keeps them matched.
            stateMark.Child = LauncherGlyphs.Create(glyph, 22,
                success ? B("#87D9B6") : (result != null && !result.Cancelled && !busy ? B("#ED9CA4") : Gold));
        }
        progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        progress.Value = controller == null ? 0 : controller.Progress;
        string shownCode = success ? result.Code : "—";
        // Assigning only on change keeps the timer's once-a-second Refresh from resetting a
        // selection the player made in the code box.
        if (code.Text != shownCode) code.Text = shownCode;
        codeRow.Visibility = success ? Visibility.Visible : Visibility.Collapsed;
        copy.IsEnabled = success; copy.Visibility = success ? Visibility.Visible : Visibility.Collapsed;
        // Uses the controller's clock when there is one, so the countdown is measured against the
        // same time source as RetryUtc.
        DateTime now = controller == null ? DateTime.UtcNow : controller.UtcNow();
        // Cooling covers only results that would otherwise allow an upload; a failure that cannot
        // be retried shows no countdown.
        bool cooling = controller != null && !busy && now < controller.RetryUtc &&
            (result == null || success || result.Cancelled || result.CanRetry);
        timing.Text = success ? L.F("接收于 {0}", result.ReceivedUtc.ToLocalTime().ToString("g", L.Culture)) : "";
        // With RetryUtc 12.3 seconds ahead, Ceiling gives 13, so the count never shows 0 while the
        // wait still holds; after a success the countdown follows the receive time.
        if (cooling) timing.Text += (success ? " · " : "") + L.F("可在 {0} 秒后再次上传。",
            (int)Math.Ceiling((controller.RetryUtc - now).TotalSeconds));
        timing.Visibility = timing.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Switches to the retry label only for a failed result that allows retry.
        upload.Content = L.T(result != null && !success && result.CanRetry ? "重试上传" : "上传诊断");
        AccessibleName(upload, Convert.ToString(upload.Content));
        // Repeats the cooling result test and adds the owner's permission, so a failure that
        // cannot be retried keeps upload disabled until the result changes.
        upload.IsEnabled = controller != null && !busy && !cooling && owner.SupportActionsAllowed &&
            (result == null || success || result.Cancelled || result.CanRetry);
        cancel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Draft fields lock during an upload; export depends only on the owner and stays available
        // without a controller.
        description.IsEnabled = contact.IsEnabled = !busy; export.IsEnabled = owner.SupportCanExport;
        // Key is the first five reports as code and receive ticks joined by bars, so the rows are
        // rebuilt only when that visible set or its order changes.
        string key = controller == null ? "" : string.Join("|", System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Take(controller.Reports, 5), delegate(DiagnosticReport item) {
                return item.Code + ":" + item.ReceivedUtc.Ticks; }));
        if (historyKey != key) {
            historyKey = key;
            history.Children.Clear();
            // The return ends Refresh, which is safe only because nothing follows the history
            // block.
            if (controller == null || controller.Reports.Count == 0) {
                history.Children.Add(Text(L.T("暂无报告记录"), 14, Muted)); return;
            }
            foreach (DiagnosticReport item in System.Linq.Enumerable.Take(controller.Reports, 5)) {
                // Each row's button and automation name use this row's code.
                string reportCode = item.Code;
                DockPanel row = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
                Button copyCode = ActionButton("复制报告码", () => Copy(reportCode));
                // Adding the code to the automation name lets screen readers tell the identical
                // copy buttons apart.
                AutomationProperties.SetName(copyCode, L.T("复制报告码") + " " + reportCode);
                DockPanel.SetDock(copyCode, Dock.Right); row.Children.Add(copyCode);
                StackPanel body = new StackPanel();
                body.Children.Add(Text(reportCode, 16, Ink, true));
                TextBlock when = Text(item.ReceivedUtc.ToLocalTime().ToString("g", L.Culture), 12, Muted);
                when.Margin = new Thickness(0, 4, 0, 0); body.Children.Add(when);
                row.Children.Add(body); history.Children.Add(row);
            }
        }
    }
    /// <summary>
    /// The feedback line becomes visible on the first copy and stays so; upload clears its text but
    /// not its visibility.
    /// </summary>
    private void Copy(string text) {
        feedback.Visibility = Visibility.Visible;
        try {
            copyText(text);
            feedback.Text = L.T("已复制到剪贴板"); feedback.Foreground = B("#87D9B6");
        } catch {
            feedback.Text = L.T("复制失败，请重试。"); feedback.Foreground = B("#ED9CA4");
        }
    }
    /// <summary>
    /// Repeated calls do nothing; the panel is not removed from the visual tree here, only stopped
    /// and detached.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true; timer.Stop();
        if (controller != null) controller.Changed -= Refresh;
        owner.ShellChanged -= Refresh;
    }
    /// <summary>
    /// The text is passed untranslated and localized here for both the content and the automation
    /// name; async delegates given as the action are not awaited by the click handler.
    /// </summary>
    private static Button ActionButton(string text, Action action) {
        Button button = new Button {
            Content = L.T(text), Style = ElectronDesktopTheme.Style("Button"), MinHeight = 36,
            Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 0)
        };
        AccessibleName(button, text);
        button.Click += delegate { action(); }; return button;
    }
    /// <summary>
    /// Read-only boxes get a transparent border so they read as values rather than fields, while
    /// keeping the edit context menu.
    /// </summary>
    private static TextBox Input(bool readOnly) {
        TextBox box = new TextBox {
            IsReadOnly = readOnly, Style = ElectronDesktopTheme.Style("Input"), FontSize = 14,
            Padding = new Thickness(12, 10, 12, 10), Foreground = Ink, Background = B("#1C1D22"),
            CaretBrush = Ink, SelectionBrush = B("#65583F"),
            BorderBrush = readOnly ? Brushes.Transparent : Line, BorderThickness = new Thickness(1)
        };
        box.ContextMenu = LauncherGlyphs.EditMenu(box);
        return box;
    }
    /// <summary>
    /// Callers pass the untranslated key; L.T is applied here before the name is set.
    /// </summary>
    private static void AccessibleName(DependencyObject control, string text) {
        AutomationProperties.SetName(control, L.T(text));
    }
    private static TextBlock Text(string text, double size, Brush color, bool bold = false) {
        return new TextBlock {
            Text = text, FontSize = size, Foreground = color,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
        };
    }
    /// <summary>
    /// Parses a hex colour with BrushConverter and freezes the brush so the static instances can be
    /// shared; a malformed string throws while the type initializes.
    /// </summary>
    private static Brush B(string value) { SolidColorBrush b = (SolidColorBrush)new BrushConverter().ConvertFromString(value); b.Freeze(); return b; }
}
}

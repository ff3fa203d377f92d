/*
 * The WPF launcher's notes view, the counterpart of the Windows Forms NotesReader: a framed panel
 * with a heading and the workshop update and sync times, the notes as NotesMarkup lays them out
 * (latest change, then the public description) in a scrolling, selectable text column, and a footer
 * to open the workshop page or its change log, copy the whole text, refresh the notes and close.
 * MountInitialContent shows a new set of notes, for example one read that finished after the panel
 * opened.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace SelreRa {
/// <summary>
/// Builds the notes panel's layout once in the constructor, and MountInitialContent fills it from a
/// NotesResult whenever new notes arrive. The shown text, the meta line and the runs list are all
/// set by MountInitialContent. Because of that, the copy button exports whatever is currently
/// displayed, and Reload only has to await the refresh delegate and mount the result. Link opening
/// and copying go through Open and Copy, which catch their own exceptions and report them in the
/// feedback line instead of letting them escape a click handler.
/// </summary>
internal sealed class LauncherNotesPanel : Grid {
    /// <summary>
    /// The brushes are static and frozen by B, so every panel instance shares them and none can be
    /// changed.
    /// </summary>
    private static readonly Brush Ink = B("#F1EEE8");
    private static readonly Brush Muted = B("#B0AFB5");
    private static readonly Brush Gold = B("#DFBF80");
    private readonly Action<string> open, copyText;
    private readonly Func<Task<NotesResult>> refresh;
    private readonly string workshopId;
    private readonly TextBlock meta = Text("", 13, Muted), feedback = Text("", 13, Muted);
    private readonly FlowDocument document = new FlowDocument { PagePadding = new Thickness(0), FontSize = 14, Foreground = Ink };
    private readonly Button reload;
    /// <summary>
    /// The runs last mounted, kept so the copy button exports exactly what the document shows; the
    /// list is replaced whole on each mount.
    /// </summary>
    private List<NoticeRun> runs = new List<NoticeRun>();
    /// <summary>
    /// openLink and copyText default to Steam.Open and the clipboard; a null workshopId is the
    /// launcher's own map.
    /// </summary>
    internal LauncherNotesPanel(NotesResult notes, Action close, Action<string> openLink, Action<string> copyText, Func<Task<NotesResult>> refresh, string workshopId) {
        // Null delegates fall back to Steam.Open and Clipboard.SetText, so callers pass their own
        // only to redirect or observe these actions.
        open = openLink ?? Steam.Open; this.copyText = copyText ?? Clipboard.SetText;
        this.refresh = refresh; this.workshopId = workshopId ?? Game.WorkshopId;
        Background = ElectronDesktopTheme.Ground;
        Grid frame = new Grid();
        Children.Add(new Border {
            Background = B("#202126"), BorderBrush = ElectronDesktopTheme.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), MaxWidth = 900, Padding = new Thickness(24), Child = frame
        });
        // The heading and footer rows size to content, while the unsized middle row takes all
        // remaining height for the scrolling text.
        frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        frame.RowDefinitions.Add(new RowDefinition());
        frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        DockPanel heading = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        Button dismiss = ActionButton("关闭公告", close);
        // The glyph replaces the text content, but ActionButton already set the automation name
        // from the text, so screen readers still announce the label.
        dismiss.Content = LauncherGlyphs.Create("close", 18, Ink); dismiss.Width = 36; dismiss.Padding = new Thickness(6);
        dismiss.ToolTip = L.T("关闭公告");
        // The dismiss button must be added before the title, because a DockPanel's last child
        // fills the remaining space.
        DockPanel.SetDock(dismiss, Dock.Right);
        heading.Children.Add(dismiss);
        StackPanel title = new StackPanel();
        title.Children.Add(Text(L.T("公告与公开说明"), 22, Ink, true));
        meta.Margin = new Thickness(0, 6, 0, 0); title.Children.Add(meta);
        heading.Children.Add(title);
        frame.Children.Add(heading);
        FlowDocumentScrollViewer text = new FlowDocumentScrollViewer {
            Document = document, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, IsToolBarVisible = false
        };
        System.Windows.Automation.AutomationProperties.SetName(text, L.T("可选择和复制的公告正文"));
        Grid.SetRow(text, 1);
        frame.Children.Add(text);
        WrapPanel footer = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        // The link is built at click time from the resolved workshop id, and any failure to open
        // it shows in the feedback line.
        footer.Children.Add(ActionButton("工坊原文  ↗", () => Open("https://steamcommunity.com/sharedfiles/filedetails/?id=" + this.workshopId)));
        footer.Children.Add(ActionButton("历史改动  ↗", () => Open("https://steamcommunity.com/sharedfiles/filedetails/changelog/" + this.workshopId)));
        // Export reads the runs field when clicked, so after a refresh it copies the new notes
        // rather than the ones shown at construction.
        footer.Children.Add(ActionButton("复制全文", () => Copy(NotesMarkup.Export(runs))));
        // The button is kept in a field so Reload can disable it while a read is in progress.
        footer.Children.Add(reload = ActionButton("重新同步", Reload));
        footer.Children.Add(feedback);
        Grid.SetRow(footer, 2);
        frame.Children.Add(footer);
        // KeyDown bubbles up, so Escape closes the panel only while focus is inside it; marking it
        // handled stops outer handlers from also reacting.
        KeyDown += (sender, e) => { if (e.Key == Key.Escape) { e.Handled = true; close(); } };
        // Mounting happens last because it writes into meta and the document, which must already
        // exist.
        MountInitialContent(notes);
    }
    /// <summary>
    /// Replaces the shown notes; null shows the placeholder NotesMarkup gives.
    /// </summary>
    internal void MountInitialContent(NotesResult notes) {
        runs = NotesMarkup.Document(notes);
        Paragraph paragraph = new Paragraph();
        foreach (NoticeRun run in runs) {
            Run piece = new Run(run.Text);
            // Style flags combine, so one run can be both bold and italic. Strike is assigned
            // after Underline, so a run with both flags shows only strikethrough.
            if ((run.Style & NoticeStyle.Bold) != 0) piece.FontWeight = FontWeights.SemiBold;
            if ((run.Style & NoticeStyle.Italic) != 0) piece.FontStyle = FontStyles.Italic;
            if ((run.Style & NoticeStyle.Underline) != 0) piece.TextDecorations = TextDecorations.Underline;
            if ((run.Style & NoticeStyle.Strike) != 0) piece.TextDecorations = TextDecorations.Strikethrough;
            // Heading runs get a larger size and the gold colour on top of any other flags.
            if ((run.Style & NoticeStyle.Heading) != 0) { piece.FontSize = 18; piece.Foreground = Gold; }
            if ((run.Style & NoticeStyle.Code) != 0) piece.FontFamily = new FontFamily("Consolas");
            // Runs without a URL are added as plain text. Runs with a URL are wrapped in a
            // hyperlink that keeps the same styled Run inside.
            if (run.Url == null) { paragraph.Inlines.Add(piece); continue; }
            // The URL is copied into a local so each click handler opens its own run's link.
            string url = run.Url;
            Hyperlink link = new Hyperlink(piece) { Foreground = Gold, ToolTip = url };
            link.Click += delegate { Open(url); };
            paragraph.Inlines.Add(link);
        }
        // All runs go into a single paragraph, and clearing first removes the previous notes.
        document.Blocks.Clear(); document.Blocks.Add(paragraph);
        // As in NotesReader: offline notes say when they were last checked.
        WorkshopNotes w = notes == null ? null : notes.Notes;
        // The update time shows the year, but the sync time shows only month, day and time.
        meta.Text = w == null ? L.T("Steam 创意工坊 · 暂无可用内容")
            : L.T("Steam 创意工坊 · 工坊更新 ") + WorkshopNotes.LocalDate(w.UpdatedUnix).ToString("yyyy.MM.dd HH:mm")
              + (notes.Offline ? " · " + L.T("离线缓存") : "") + " · " + L.T("同步于 ") + WorkshopNotes.LocalDate(w.CheckedUnix).ToString("MM.dd HH:mm");
    }
    /// <summary>
    /// The button stays off while a read runs; a failure leaves the shown notes and says so.
    /// </summary>
    private async void Reload() {
        // The button is disabled before the await, so a second click cannot start an overlapping
        // read.
        reload.IsEnabled = false; feedback.Text = L.T("正在同步最新说明…");
        // If refresh throws, MountInitialContent never runs and the old notes stay on screen; a
        // cancellation just clears the progress text.
        try { MountInitialContent(await refresh()); feedback.Text = ""; }
        catch (OperationCanceledException) { feedback.Text = ""; }
        catch (Exception ex) { Log.Error("notes", "panel_refresh_failed", "Notes could not be refreshed.", ex); feedback.Text = L.T("暂时无法同步，可前往工坊查看原文。"); }
        finally { reload.IsEnabled = true; }
    }
    private void Open(string uri) { try { open(uri); } catch (Exception ex) { feedback.Text = ex.Message; } }
    /// <summary>
    /// An empty export skips the clipboard call but still shows the copied message.
    /// </summary>
    private void Copy(string text) { try { if (text != "") copyText(text); feedback.Text = L.T("已复制到剪贴板"); } catch (Exception ex) { feedback.Text = L.T("暂时无法复制：") + ex.Message; } }
    private static Button ActionButton(string text, Action action) {
        Button button = new Button {
            Content = L.T(text), Style = ElectronDesktopTheme.Style("Button"), MinHeight = 36,
            Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 0)
        };
        // The automation name comes from the translated text, so it survives later changes to the
        // button's content.
        System.Windows.Automation.AutomationProperties.SetName(button, L.T(text));
        button.Click += delegate { action(); }; return button;
    }
    private static TextBlock Text(string text, double size, Brush color, bool bold = false) {
        return new TextBlock {
            Text = text, FontSize = size, Foreground = color,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
        };
    }
    /// <summary>
    /// The colour string is parsed by BrushConverter and cast to SolidColorBrush, then frozen so
    /// the brush can be shared.
    /// </summary>
    private static Brush B(string value) { SolidColorBrush b = (SolidColorBrush)new BrushConverter().ConvertFromString(value); b.Freeze(); return b; }
}
}

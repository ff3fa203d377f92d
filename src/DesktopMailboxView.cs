/*
 * Shows a two-column notice panel: a scrollable list of row buttons built from the read delegate,
 * and a read-only reader for the selected entry, or the first entry when none is selected. Opening
 * an unread entry queues its id, and Drain sends queued entries one at a time through mark;
 * MarkAllRead runs markAll and holds draining off until it finishes. Refresh is the single
 * render path: it reloads entries for the bound scope, prunes per-entry state for ids that
 * vanished, and rebuilds rows only when a text snapshot changes. The generation counter voids
 * pending async results whenever the scope is cleared or the view goes inactive, and layoutTicket
 * does the same for deferred scroll restores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;


namespace SelreRa {

  // 游戏大厅账号通知：左侧消息列表 + 右侧全文预览。
  internal sealed class DesktopMailboxView : Grid {
    /// <summary>
    /// Called on every Refresh while a scope is bound; Refresh never calls it while the scope is
    /// null.
    /// </summary>
    private readonly Func<MailboxEntry[]> read;
    /// <summary>
    /// Receives the entry and a predicate that is true only while the same generation and scope are
    /// still current; Drain checks the same predicate itself.
    /// </summary>
    private readonly Func<MailboxEntry, Func<bool>, Task> mark;
    private readonly Func<Task> markAll;
    /// <summary>
    /// Compared against the cached scope before every render and action; any difference makes
    /// Refresh run ClearScope.
    /// </summary>
    private readonly Func<string> currentScope;
    private readonly StackPanel rows = new StackPanel();
    private readonly StackPanel articleHeading = new StackPanel();
    private readonly ScrollViewer list = new ScrollViewer();
    private readonly ScrollViewer reader = new ScrollViewer();
    private readonly DockPanel toolbar = new DockPanel { MinHeight = 40, Margin = new Thickness(0, 0, 0, 10) };
    private readonly Grid columns = new Grid();
    private readonly Grid article = new Grid();
    private readonly TextBlock feedback = new TextBlock();
    private readonly TextBlock hint = new TextBlock();
    private readonly TextBlock articlePreview = Text("", 12, ElectronDesktopTheme.Muted, false);
    private readonly TextBlock heading = Text("", 24, ElectronDesktopTheme.Ink, true);
    private readonly TextBlock state = Text("", 12, ElectronDesktopTheme.Muted, false);
    private readonly TextBox articleBody = new TextBox();
    private readonly Button all = new Button(), back = new Button(), retry = new Button();
    /// <summary>
    /// Reader vertical offset per entry id, written by Remember and read by RestorePosition; ids no
    /// longer returned by read are pruned in Refresh.
    /// </summary>
    private readonly Dictionary<string, double> offsets = new Dictionary<string, double>();
    /// <summary>
    /// Last mark failure message per entry id; removed when the entry is reopened and wiped after a
    /// successful mark-all.
    /// </summary>
    private readonly Dictionary<string, string> readErrors = new Dictionary<string, string>();
    /// <summary>
    /// FIFO of ids waiting for mark: Open appends without duplicates and Drain takes from the
    /// front.
    /// </summary>
    private readonly List<string> queued = new List<string>();
    private MailboxEntry[] items = new MailboxEntry[0];
    /// <summary>
    /// renderedId is the entry whose body the reader holds, cursor the row that is the single tab
    /// stop, and signature the last snapshot the rows were built from.
    /// </summary>
    private string scope, selectedId, renderedId, cursor, signature, inFlight, inFlightScope, batchError;
    /// <summary>
    /// draining and batching keep per-entry marking and mark-all from running at the same time;
    /// restoring stops Remember from saving while a deferred scroll is pending.
    /// </summary>
    private bool active, opened, draining, batching, restoring;
    private double listOffset;
    /// <summary>
    /// Bumped on deactivation and on ClearScope; async work captures it first and applies its
    /// results only if it is unchanged afterwards.
    /// </summary>
    private int generation;
    /// <summary>
    /// Bumped for every scheduled restore, so only the newest deferred scroll runs and only it can
    /// clear restoring.
    /// </summary>
    private int layoutTicket;
    /// <summary>
    /// Raised only when the active state really changes, with the new value.
    /// </summary>
    internal event Action<bool> ActivityChanged;

    /// <summary>
    /// Builds the tree once: row 0 holds the toolbar, row 1 the error line, row 2 the list, gap and
    /// article columns, whose widths Arrange overwrites.
    /// </summary>
    internal DesktopMailboxView(Func<MailboxEntry[]> read, Func<MailboxEntry, Func<bool>, Task> mark,
        Func<Task> markAll, Func<string> currentScope) {
      this.read = read;
      this.mark = mark;
      this.markAll = markAll;
      this.currentScope = currentScope;
      ModernControls.ConfigureText(this);
      ModernControls.InstallScrollStyles(Resources);
      RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      RowDefinitions.Add(new RowDefinition());
      all.Style = ElectronDesktopTheme.Style("Button"); all.Content = L.T("全部标为已读");
      all.Margin = new Thickness(12, 0, 0, 8);
      AutomationProperties.SetName(all, L.T("全部标为已读"));
      all.Click += async (sender, args) => await MarkAllRead();
      DockPanel.SetDock(all, Dock.Right);
      toolbar.Children.Add(all);
      hint.FontSize = 12; hint.Foreground = ElectronDesktopTheme.Muted; hint.TextWrapping = TextWrapping.Wrap;
      toolbar.Children.Add(hint);
      Children.Add(new Border { Child = toolbar, BorderBrush = ElectronDesktopTheme.Line, BorderThickness = new Thickness(0, 0, 0, 1) });
      feedback.Foreground = ElectronDesktopTheme.Dire;
      feedback.FontSize = 13; feedback.TextWrapping = TextWrapping.Wrap;
      Grid.SetRow(feedback, 1); Children.Add(feedback);
      Grid.SetRow(columns, 2); Children.Add(columns);
      columns.ColumnDefinitions.Add(new ColumnDefinition());
      // Placeholder widths; Arrange replaces all three on every size change and Refresh.
      columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
      columns.ColumnDefinitions.Add(new ColumnDefinition());
      list.Content = rows;
      list.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
      list.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
      list.Padding = new Thickness(0, 0, 8, 0);
      columns.Children.Add(list);
      // PreviewKeyDown lets arrow, Home and End keys move between rows before the ScrollViewer can
      // use them to scroll.
      list.PreviewKeyDown += ListKeys;
      article.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      article.RowDefinitions.Add(new RowDefinition());
      articleHeading.Margin = new Thickness(18, 16, 24, 18);
      article.Children.Add(new Border { Child = articleHeading, BorderBrush = ElectronDesktopTheme.Line, BorderThickness = new Thickness(1, 0, 0, 1) });
      articleBody.Style = ElectronDesktopTheme.Style("Input");
      articleBody.FontSize = 14; articleBody.Foreground = ElectronDesktopTheme.Ink;
      articleBody.TextWrapping = TextWrapping.Wrap;
      articleBody.VerticalAlignment = VerticalAlignment.Top;
      articleBody.VerticalContentAlignment = VerticalAlignment.Top;
      reader.VerticalContentAlignment = VerticalAlignment.Top;
      articleBody.IsReadOnly = true;
      articleBody.BorderThickness = new Thickness(0); articleBody.Background = Brushes.Transparent;
      articleBody.Padding = new Thickness(0);
      articleBody.ContextMenu = LauncherGlyphs.EditMenu(articleBody);
      reader.Content = articleBody;
      reader.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
      reader.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
      reader.Padding = new Thickness(18, 24, 24, 24);
      Grid.SetRow(reader, 1); article.Children.Add(reader);
      Grid.SetColumn(article, 2); columns.Children.Add(article);
      back.Style = ElectronDesktopTheme.Style("Button"); back.Content = L.T("返回");
      back.HorizontalAlignment = HorizontalAlignment.Left; back.Margin = new Thickness(0, 0, 0, 12);
      back.Click += (sender, args) => {
        // Remember runs before opened is cleared, because collapsing the article in compact layout
        // would make Remember skip; the list then returns to the offset Open saved and focus goes
        // back to the selected row.
        Remember(); opened = false; Arrange(); list.ScrollToVerticalOffset(listOffset);
        (rows.Children.OfType<Button>().FirstOrDefault(button => Equals(button.Tag, selectedId)))?.Focus();
      };
      retry.Style = ElectronDesktopTheme.Style("Button");
      retry.HorizontalAlignment = HorizontalAlignment.Left; retry.Margin = new Thickness(0, 8, 0, 0);
      // Reopening clears the entry's error and queues it again if it is still unread.
      retry.Click += (sender, args) => Open(selectedId);
      heading.Margin = new Thickness(0, 8, 0, 8); heading.TextWrapping = TextWrapping.Wrap;
      articleHeading.Children.Add(back); articleHeading.Children.Add(articlePreview);
      articleHeading.Children.Add(heading); articleHeading.Children.Add(state); articleHeading.Children.Add(retry);
      articleBody.Focusable = true;
      // Every reader scroll tries to save the position; Remember's own conditions decide whether
      // it is kept.
      reader.ScrollChanged += (sender, args) => Remember();
      SizeChanged += (sender, args) => Arrange();
      // The view counts as active only while it is both loaded and visible.
      Loaded += (sender, args) => SetActive(IsVisible);
      IsVisibleChanged += (sender, args) => SetActive(IsLoaded && IsVisible);
      Unloaded += (sender, args) => SetActive(false);
    }

    private static TextBlock Text(string value, double size, Brush brush, bool strong = false) {
      return new TextBlock {
        Text = value, FontSize = size, Foreground = brush,
        FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center,
      };
    }

    /// <summary>
    /// Deactivation saves the reader position while active is still true, then bumps both tickets
    /// so pending marks and restores are ignored, and empties the queue; activation re-renders and
    /// restores the saved position.
    /// </summary>
    private void SetActive(bool value) {
      if (active == value) return;
      if (!value) {
        Remember();
        generation++;
        layoutTicket++;
        restoring = batching = false;
        queued.Clear();
      }
      active = value;
      if (ActivityChanged != null) ActivityChanged(value);
      if (value) { Refresh(); RestorePosition(); }
    }

    private void Remember() {
      // 恢复异步进行，绝不能用未排版完成的中间值覆盖已保存的阅读位置。
      if (active && !restoring && renderedId != null && reader.ViewportHeight > 0 && article.Visibility == Visibility.Visible) {
        // Keyed by renderedId, so the position belongs to the entry whose text is actually in the
        // reader.
        offsets[renderedId] = reader.VerticalOffset;
      }
    }

    /// <summary>
    /// Scrolls in two dispatcher stages: at Loaded priority, once the new text has been laid out,
    /// it applies the saved offset; at ContextIdle it clears restoring, so scroll events raised by
    /// the restore itself are never saved as a reading position.
    /// </summary>
    private void RestorePosition() {
      if (!active || renderedId == null || article.Visibility != Visibility.Visible) return;
      int ticket = ++layoutTicket;
      // TryGetValue leaves offset at 0 for an entry never read, so a first visit starts at the
      // top.
      double offset; offsets.TryGetValue(renderedId, out offset);
      restoring = true;
      Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(delegate {
        // A newer restore, a scope clear or deactivation bumps or cancels the ticket, and this
        // stale scroll is dropped.
        if (ticket != layoutTicket || !active) return;
        reader.ScrollToVerticalOffset(offset);
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => {
          // Only the newest restore may clear the flag; an older callback leaves it set for the
          // newer one.
          if (ticket == layoutTicket) restoring = false;
        }));
      }));
    }

    /// <summary>
    /// When inactive, Refresh returns early, so the panel stays empty until it is activated again.
    /// </summary>
    internal void Invalidate() { ClearScope(); Refresh(); }

    private void ClearScope() {
      // Bumping generation makes a running Drain's predicate false, so it stops after the current
      // request and drops its error.
      scope = null; generation++; layoutTicket++; queued.Clear(); offsets.Clear(); readErrors.Clear();
      listOffset = 0;
      selectedId = renderedId = cursor = signature = null;
      opened = batching = restoring = false; batchError = null; items = new MailboxEntry[0];
      rows.Children.Clear(); articleBody.Clear();
      heading.Text = state.Text = articlePreview.Text = feedback.Text = "";
      list.ScrollToTop(); reader.ScrollToTop();
    }

    /// <summary>
    /// A missing window counts as wide layout.
    /// </summary>
    private bool Compact { get { var win = Window.GetWindow(this); return win != null && win.ActualWidth <= 850; } }

    /// <summary>
    /// Example: at width 1000 the layout is medium, not compact: list 248, gap 24, article fills
    /// the rest. At width 800 it is compact: the list fills the row, the article moves to column 0,
    /// and opened decides which of the two is shown.
    /// </summary>
    private void Arrange() {
      var win = Window.GetWindow(this);
      bool medium = win != null && win.ActualWidth <= 1100;
      bool one = Compact;
      heading.FontSize = medium ? 21 : 24;
      columns.ColumnDefinitions[0].Width = one ? new GridLength(1, GridUnitType.Star) : new GridLength(medium ? 248 : 300);
      columns.ColumnDefinitions[1].Width = new GridLength(one ? 0 : medium ? 24 : 32);
      columns.ColumnDefinitions[2].Width = one ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
      list.Visibility = one && opened ? Visibility.Collapsed : Visibility.Visible;
      // With no entries the list spans all three columns and the article is collapsed.
      Grid.SetColumnSpan(list, items.Length == 0 ? 3 : 1);
      article.Visibility = items.Length == 0 || one && !opened ? Visibility.Collapsed : Visibility.Visible;
      Grid.SetColumn(article, one ? 0 : 2);
      back.Visibility = one ? Visibility.Visible : Visibility.Collapsed;
    }

    internal void Refresh() {
      // Callers on other threads are re-posted to the UI thread, because every field here is only
      // touched there.
      if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(Refresh)); return; }
      if (!active) return;
      string binding = currentScope();
      if (scope != binding) { ClearScope(); scope = binding; }
      items = scope == null ? new MailboxEntry[0] : read();
      HashSet<string> ids = new HashSet<string>(items.Select(item => item.Id));
      // A selection whose entry vanished also leaves detail mode, so compact layout falls back to
      // the list.
      if (selectedId != null && !ids.Contains(selectedId)) { selectedId = null; opened = false; }
      if (cursor != null && !ids.Contains(cursor)) cursor = null;
      foreach (string id in offsets.Keys.Where(id => !ids.Contains(id)).ToArray()) offsets.Remove(id);
      foreach (string id in readErrors.Keys.Where(id => !ids.Contains(id)).ToArray()) readErrors.Remove(id);
      queued.RemoveAll(id => !ids.Contains(id));
      all.Content = L.T("全部标为已读"); AutomationProperties.SetName(all, (string)all.Content);
      hint.Text = L.T("已读状态保留到本次平台账号会话结束。");
      back.Content = L.T("返回"); retry.Content = L.T("重试");
      // Enabled only when nothing is draining, batching or queued and at least one unread entry
      // has no AnnouncementVersion.
      all.IsEnabled = !draining && !batching && queued.Count == 0 && items.Any(item => item.Unread && !item.AnnouncementVersion.HasValue);
      toolbar.Visibility = scope == null ? Visibility.Collapsed : Visibility.Visible;
      // The snapshot joins L.Current, scope, selection and each entry's id, title, body and unread
      // flag; changes to in-flight status alone only update the reader side, not the rows.
      string snapshot = L.Current + "|" + scope + "|" + selectedId + "|"
          + string.Join("|", items.Select(item => item.Id + ":" + item.Title + ":" + item.Body + ":" + item.Unread));
      if (snapshot != signature) {
        // Keyboard focus and list scroll are captured before the rows are cleared and put back
        // once they are rebuilt.
        bool focused = list.IsKeyboardFocusWithin;
        string focusedId = Keyboard.FocusedElement is Button ? Convert.ToString(((Button)Keyboard.FocusedElement).Tag) : null;
        double oldOffset = list.VerticalOffset;
        rows.Children.Clear(); signature = snapshot;
        if (items.Length == 0) {
          // 空态给一个图标 + 说明，而不是一大片空白；无作用域时提示连接大厅。
          var empty = new StackPanel { Margin = new Thickness(12, 72, 12, 0), HorizontalAlignment = HorizontalAlignment.Center };
          empty.Children.Add(LauncherGlyphs.Create("document", 28, ElectronDesktopTheme.Muted));
          var hintText = Text(L.T(scope == null ? "连接任一游戏大厅后可查看账号通知。" : "暂无平台消息"), 14, ElectronDesktopTheme.Muted, false);
          hintText.TextWrapping = TextWrapping.Wrap;
          hintText.Margin = new Thickness(0, 12, 0, 0);
          empty.Children.Add(hintText);
          rows.Children.Add(empty);
        }
        foreach (var entry in items) {
          var inner = new DockPanel();
          if (entry.Unread) {
            var dot = new Ellipse { Width = 6, Height = 6, Fill = ElectronDesktopTheme.Gold, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 8, 0, 0) };
            DockPanel.SetDock(dot, Dock.Right); inner.Children.Add(dot);
          }
          var text = new StackPanel();
          var titleRun = Text(entry.Title, 14, ElectronDesktopTheme.Ink, true);
          titleRun.TextWrapping = TextWrapping.Wrap; titleRun.LineHeight = 21;
          titleRun.MaxHeight = 42;
          titleRun.TextTrimming = TextTrimming.CharacterEllipsis;
          text.Children.Add(titleRun);
          var previewRun = Text(Regex.Replace(entry.Body ?? "", @"\s+", " ").Trim(), 12, ElectronDesktopTheme.Muted, false);
          previewRun.TextTrimming = TextTrimming.CharacterEllipsis; previewRun.Margin = new Thickness(0, 4, 0, 0);
          text.Children.Add(previewRun);
          inner.Children.Add(text);
          var button = new Button {
            Content = inner, Tag = entry.Id, Style = ElectronDesktopTheme.Style("Button"), Template = LauncherGlyphs.QuietTemplate(),
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(12), MinHeight = 72,
            Margin = new Thickness(0),
            Background = (selectedId ?? items[0].Id) == entry.Id ? ModernControls.Brush("#08FFFFFF") : Brushes.Transparent
          };
          AutomationProperties.SetName(button, entry.Title + " · " + L.T(entry.Unread ? "未读" : "已读"));
          AutomationProperties.SetAutomationId(button, "platform-notice-" + entry.Id);
          // Roving tab stop: exactly one row takes Tab, chosen as cursor, then selection, then the
          // first entry.
          button.IsTabStop = entry.Id == (cursor ?? selectedId ?? items[0].Id);
          // Focusing a row moves the cursor and updates the tab stop on every row.
          button.GotKeyboardFocus += (sender, args) => { cursor = entry.Id; foreach (Button item in rows.Children.OfType<Button>()) item.IsTabStop = Equals(item.Tag, cursor); };
          button.Click += (sender, args) => Open(entry.Id); rows.Children.Add(button);
        }
        list.ScrollToVerticalOffset(oldOffset);
        if (focused) (rows.Children.OfType<Button>().FirstOrDefault(button => Equals(button.Tag, focusedId)))?.Focus();
      }
      // With nothing selected the reader shows the first entry without marking it read, since only
      // Open queues entries.
      MailboxEntry preview = items.FirstOrDefault(item => item.Id == selectedId) ?? items.FirstOrDefault();
      Arrange();
      articlePreview.Text = L.T("预览 · 选择左侧消息后标为已读");
      articlePreview.Visibility = preview != null && selectedId == null ? Visibility.Visible : Visibility.Collapsed;
      heading.Text = preview == null ? "" : preview.Title;
      string err = null;
      if (preview != null) readErrors.TryGetValue(preview.Id, out err);
      // A mark-all error takes precedence over the previewed entry's own error.
      feedback.Text = batchError ?? err ?? "";
      feedback.Visibility = feedback.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
      retry.Visibility = err == null ? Visibility.Collapsed : Visibility.Visible;
      retry.IsEnabled = !batching;
      // The entry reads as pending while it waits in the queue or is being marked under the
      // current scope.
      bool reading = preview != null && (queued.Contains(preview.Id) || (inFlight == preview.Id && inFlightScope == scope));
      state.Text = selectedId == null || preview == null ? "" : L.T(reading ? "正在查询…" : (preview.Unread ? "未读" : "已读"));
      state.Visibility = state.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
      string documentId = preview == null ? null : preview.Id, messageBody = preview == null ? "" : preview.Body;
      // The reader is refilled and its position restored only when the entry or its body changed,
      // so routine refreshes do not reset the scroll.
      if (renderedId != documentId || articleBody.Text != messageBody) {
        renderedId = documentId;
        articleBody.Text = messageBody ?? "";
        RestorePosition();
      }
    }

    private void Open(string id) {
      // Ignores clicks when the bound scope changed since the rows were rendered.
      if (!active || scope == null || scope != currentScope()) return;
      MailboxEntry entry = items.FirstOrDefault(item => item.Id == id); if (entry == null) return;
      // Saves the outgoing entry's position before renderedId moves on.
      Remember();
      listOffset = list.VerticalOffset;
      // Computed before opened is set, so focus moves into the body only on the first entry into
      // compact detail.
      bool enteringCompactDetail = Compact && !opened;
      selectedId = cursor = id; opened = true; readErrors.Remove(id);
      // Queued only if unread, not already being marked under this scope and not already waiting.
      if (entry.Unread && (inFlight != id || inFlightScope != scope) && !queued.Contains(id)) queued.Add(id);
      Refresh();
      if (enteringCompactDetail) {
        // 键盘选择后进入窄屏详情：移入正文，避免始终停在隐藏列表里。
        articleBody.Focus(); RestorePosition();
      }
      Drain();
    }

    private async Task MarkAllRead() {
      if (!active || scope == null || scope != currentScope() || draining || batching) return;
      // This Refresh disables mark-all and retry while the batch runs.
      int ticket = generation; batching = true; batchError = null; Refresh();
      try {
        await markAll();
        // A ticket that changed during the await means the scope was cleared or the view left, and
        // the outcome is dropped.
        if (ticket == generation) readErrors.Clear();
      } catch (Exception ex) { if (ticket == generation) batchError = ex.Message; }
      finally {
        // Queued opens held back during the batch are drained once it ends.
        if (ticket == generation) { batching = false; Refresh(); Drain(); }
      }
    }

    private async void Drain() {
      // Only one drain loop runs at a time; later calls return and let the running loop pick up
      // new ids.
      if (draining || batching || !active) return;
      draining = true;
      try {
        while (active && !batching && queued.Count > 0) {
          string id = queued[0]; queued.RemoveAt(0);
          // Ids whose entry is gone or already read, for example after mark-all, are skipped
          // without a request.
          MailboxEntry entry = items.FirstOrDefault(item => item.Id == id && item.Unread);
          if (entry == null) continue;
          int ticket = generation;
          // The predicate captures this generation and scope; both this loop and mark use it to
          // tell whether a finished request still applies.
          string binding = scope; Func<bool> current = () => active && ticket == generation && binding != null && binding == currentScope();
          // A stale scope ends the loop; this id is already dequeued, and deactivation or
          // ClearScope clears the rest.
          if (!current()) break;
          inFlight = id; inFlightScope = binding; Refresh();
          try {
            await mark(entry, current);
          } catch (OperationCanceledException) { }
          catch (Exception ex) { if (current()) readErrors[id] = ex.Message; }
          finally { inFlight = inFlightScope = null; if (active) Refresh(); }
        }
      } finally {
        draining = false; if (active) Refresh();
      }
    }

    private void ListKeys(object sender, KeyEventArgs args) {
      // Down and Right step forward, Up and Left step back; Home and End jump to the ends.
      int delta = args.Key == Key.Down || args.Key == Key.Right ? 1
        : args.Key == Key.Up || args.Key == Key.Left ? -1 : 0;
      if (delta == 0 && args.Key != Key.Home && args.Key != Key.End) return;
      Button[] buttons = rows.Children.OfType<Button>().ToArray();
      // Only acts while a row button holds focus.
      int index = Array.IndexOf(buttons, Keyboard.FocusedElement as Button); if (index < 0) return;
      // Steps are clamped, so with 5 rows Down on the last row (index 4) stays at index 4.
      int next = args.Key == Key.Home ? 0 : args.Key == Key.End ? buttons.Length - 1 : Math.Max(0, Math.Min(buttons.Length - 1, index + delta));
      args.Handled = true; buttons[next].Focus(); buttons[next].BringIntoView();
      // In the two-column layout moving focus also opens, and so marks, the row; in compact layout
      // it only moves focus so the list stays visible.
      if (!Compact) buttons[next].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    }
  }
}

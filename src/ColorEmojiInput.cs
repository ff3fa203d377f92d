/*
 * Keeps an adorner over a TextBox that paints full-colour pictures on top of the emoji characters,
 * along with its own caret and selection tint, while the TextBox goes on handling all editing.
 * Attach stores one instance per box and hooks Loaded and Unloaded. Loading joins the adorner
 * layer and subscribes to text, selection, layout, focus and composition events. Refresh splits
 * the text into segments and switches drawing on only when emoji are present, no IME composition
 * is running and the template's scroll presenter is found. LayoutChanged caches the visible
 * viewport, and OnRender paints each emoji cell, its selection tint, the picture and the caret.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SelreRa
{
    /// <summary>
    /// Never takes hits or focus, so mouse and keyboard input still reach the TextBox underneath.
    /// </summary>
    internal sealed class ColorEmojiInput : Adorner
    {
        /// <summary>
        /// Holds the single instance for each TextBox, which Attach checks to refuse a second
        /// attach.
        /// </summary>
        static readonly DependencyProperty InstanceProperty =
            DependencyProperty.RegisterAttached(
                "EmojiEditor",
                typeof(ColorEmojiInput),
                typeof(ColorEmojiInput),
                new PropertyMetadata(null)
            );

        [DllImport("user32.dll")] static extern uint GetCaretBlinkTime();

        internal static void Attach(TextBox target)
        {
            // A repeat Attach returns here, so handlers and the attribution item are added only
            // once per box.
            if (target.GetValue(InstanceProperty) != null)
                return;
            ColorEmojiInput input = new ColorEmojiInput(target);
            target.SetValue(InstanceProperty, input);
            target.Loaded += input.LoadedEditor;
            target.Unloaded += input.UnloadedEditor;
            // Loaded has already fired for a box that is on screen, so the handler runs directly;
            // its attached flag keeps a later Loaded from adding the adorner twice.
            if (target.IsLoaded)
                input.LoadedEditor(target, new RoutedEventArgs());
            ContextMenu menu = target.ContextMenu;
            // The separator and attribution item are appended to whatever menu results, including
            // one the box already had.
            if (menu == null)
                target.ContextMenu = menu = LauncherGlyphs.EditMenu(target);
            menu.Items.Add(new Separator());
            MenuItem attribution = new MenuItem();
            attribution.Header = "Twemoji · CC BY 4.0";
            attribution.ToolTip = "© Twitter, Inc. and contributors. Twemoji 17.0.3; vector coordinates compacted to 0.01 SVG units.";
            // Opens the attribution page through the shell's default handler.
            attribution.Click += delegate
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://github.com/jdecked/twemoji#attribution-requirements") { UseShellExecute = true });
            };
            menu.Items.Add(attribution);
        }

        readonly TextBox input;
        readonly Brush caret;
        readonly DispatcherTimer blink = new DispatcherTimer();
        /// <summary>
        /// False when GetCaretBlinkTime reports failure; the caret is then drawn solid and the
        /// timer never starts.
        /// </summary>
        readonly bool blinkEnabled;
        /// <summary>
        /// attached means in the adorner layer with handlers subscribed; active means emoji drawing
        /// is on and the native caret is transparent; composing means an IME composition is
        /// running, during which nothing is drawn.
        /// </summary>
        bool attached;
        bool active;
        bool composing;
        ScrollContentPresenter presenter;
        /// <summary>
        /// The text that segments came from; OnRender draws nothing while it differs from the
        /// current Text, so stale segment offsets are never used.
        /// </summary>
        string source;
        ColorEmoji.Segment[] segments = new ColorEmoji.Segment[0];
        bool visibleCaret = true;
        /// <summary>
        /// Presenter bounds in TextBox coordinates, used as the drawing clip; empty until the first
        /// layout pass.
        /// </summary>
        Rect viewport = Rect.Empty;
        // Horizontal offsets can be large integral translations. Returning the
        // same WPF double after a no-op SetHorizontalOffset therefore proves
        // nothing about whether only the height needs checking.
        double oldX = -1, oldY = -1;

        ColorEmojiInput(TextBox owner) : base(owner)
        {
            input = owner;
            // Captured before SetActive replaces CaretBrush with Transparent, so deactivating
            // restores the original; a null CaretBrush falls back to Foreground.
            caret = owner.CaretBrush ?? owner.Foreground;
            IsHitTestVisible = false;
            Focusable = false;
            // WPF's documented zero/two-second sentinels already describe a
            // hidden/solid caret, while an unknown Win32 error means there is
            // no configured blink interval. Never invent a third behavior.
            uint rate = GetCaretBlinkTime();
            blinkEnabled = rate != uint.MaxValue;
            // The reported rate is clamped to 100–2000 ms, so 5000 becomes 2000 and 50 becomes
            // 100; 0 or failure gives 530.
            blink.Interval = TimeSpan.FromMilliseconds(rate == 0 || !blinkEnabled ? 530 : Math.Max(100, Math.Min(2000, rate)));
            blink.Tick += delegate { visibleCaret = !visibleCaret; InvalidateVisual(); };
        }

        void LoadedEditor(object sender, RoutedEventArgs e)
        {
            if (attached)
                return;
            // The layer is null when no adorner decorator is above the box; nothing attaches then,
            // and a later Loaded tries again.
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(input);
            if (layer == null)
                return;
            layer.Add(this);
            attached = true;
            input.TextChanged += TextChanged;
            input.SelectionChanged += SelectionChanged;
            input.LayoutUpdated += LayoutChanged;
            input.GotKeyboardFocus += FocusChanged;
            input.LostKeyboardFocus += FocusChanged;
            // Registered with handledEventsToo, so composition events are still seen when the
            // TextBox marks them handled.
            input.AddHandler(TextCompositionManager.PreviewTextInputStartEvent, new TextCompositionEventHandler(CompositionStart), true);
            input.AddHandler(TextCompositionManager.PreviewTextInputEvent, new TextCompositionEventHandler(CompositionEnd), true);

            // When the images are still loading, the continuation runs on the thread pool and
            // marshals back to the dispatcher. A faulted or cancelled task leaves drawing off, and
            // the attached check skips a box unloaded in the meantime.
            Task ready = ColorEmoji.Ready;
            if (ready.IsCompleted)
                Refresh();
            else
                ready.ContinueWith(task =>
                {
                    if (task.Status == TaskStatus.RanToCompletion && !Dispatcher.HasShutdownStarted)
                        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)delegate { if (attached) Refresh(); });
                }, TaskScheduler.Default);
        }

        void UnloadedEditor(object sender, RoutedEventArgs e)
        {
            if (!attached)
                return;
            // Restores the native caret brush and stops the timer before the adorner leaves the
            // layer.
            SetActive(false);
            AdornerLayer layer = VisualTreeHelper.GetParent(this) as AdornerLayer;
            if (layer != null)
                layer.Remove(this);
            attached = false;
            // Cleared so the next load looks up the presenter and viewport afresh.
            presenter = null;
            viewport = Rect.Empty;
            composing = false;
            input.TextChanged -= TextChanged;
            input.SelectionChanged -= SelectionChanged;
            input.LayoutUpdated -= LayoutChanged;
            input.GotKeyboardFocus -= FocusChanged;
            input.LostKeyboardFocus -= FocusChanged;
            // New delegates over the same instance methods compare equal to the ones added, so
            // these removals match.
            input.RemoveHandler(TextCompositionManager.PreviewTextInputStartEvent, new TextCompositionEventHandler(CompositionStart));
            input.RemoveHandler(TextCompositionManager.PreviewTextInputEvent, new TextCompositionEventHandler(CompositionEnd));
        }

        void SetActive(bool value)
        {
            active = value;
            // Transparent hides the native caret while this adorner paints its own.
            // SetCurrentValue changes the value without replacing a binding or local value.
            input.SetCurrentValue(TextBoxBase.CaretBrushProperty, value ? Brushes.Transparent : caret);
            // Blinking runs only with keyboard focus outside composition; otherwise the timer
            // stops.
            if (value && input.IsKeyboardFocusWithin && !composing)
            {
                visibleCaret = true;
                if (blinkEnabled)
                    blink.Start();
            }
            else
                blink.Stop();
            InvalidateVisual();
        }

        void Refresh()
        {
            if (!attached)
                return;
            // Until the images have loaded successfully, the adorner stays inactive and draws
            // nothing.
            if (ColorEmoji.Ready.Status != TaskStatus.RanToCompletion)
            {
                SetActive(false);
                return;
            }
            source = input.Text;
            segments = ColorEmoji.Split(source);
            // FindPresenter is evaluated last, so the template lookup happens only when emoji are
            // present. LayoutChanged then computes the viewport at once and returns early if
            // inactive.
            SetActive(!composing && segments.Any(part => part.IsEmoji) && FindPresenter());
            LayoutChanged(input, EventArgs.Empty);
        }

        void TextChanged(object sender, TextChangedEventArgs e) { Refresh(); }

        /// <summary>
        /// Any caret move shows the caret solid and restarts a running timer, so the caret does not
        /// vanish just after moving.
        /// </summary>
        void SelectionChanged(object sender, RoutedEventArgs e)
        {
            visibleCaret = true;
            if (blink.IsEnabled)
            {
                blink.Stop();
                blink.Start();
            }
            InvalidateVisual();
        }

        void FocusChanged(object sender, KeyboardFocusChangedEventArgs e)
        {
            // A composition still open when focus leaves is treated as ended and the text is
            // rebuilt.
            if (!input.IsKeyboardFocusWithin && composing)
            {
                composing = false;
                Refresh();
            }
            // Blinking is adjusted only while active; when inactive, SetActive has already stopped
            // the timer.
            if (active)
            {
                if (input.IsKeyboardFocusWithin && !composing)
                {
                    visibleCaret = true;
                    if (blinkEnabled)
                        blink.Start();
                }
                else
                    blink.Stop();
            }
            InvalidateVisual();
        }

        void CompositionStart(object sender, TextCompositionEventArgs e)
        {
            // Drawing turns off for the whole composition and the native caret comes back, so the
            // TextBox shows the composing text itself.
            composing = true;
            SetActive(false);
        }

        void CompositionEnd(object sender, TextCompositionEventArgs e)
        {
            // PreviewTextInput fires before the text is inserted, so deferring at Input priority
            // lets Refresh read Text after the TextBox has applied it.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)delegate
            {
                // Cancellation can deliver ending without a matching preview
                // start. Rebuilding here also covers keyboard replacement.
                composing = false;
                if (attached)
                    Refresh();
            });
        }

        void LayoutChanged(object sender, EventArgs e)
        {
            if (!active)
                return;
            if (!FindPresenter())
            {
                SetActive(false);
                return;
            }
            Rect next;
            // Bounds of the presenter's whole render area, mapped into TextBox coordinates.
            next = presenter.TransformToAncestor(input).TransformBounds(new Rect(presenter.RenderSize));
            // LayoutUpdated fires often, so the adorner redraws only when the viewport or a scroll
            // offset has changed.
            if (viewport == next && oldX == input.HorizontalOffset && oldY == input.VerticalOffset)
                return;
            viewport = next;
            oldX = input.HorizontalOffset;
            oldY = input.VerticalOffset;
            InvalidateVisual();
        }

        bool FindPresenter()
        {
            // The cached presenter is reused while it is still inside the box; after a template
            // change it is looked up again.
            if (presenter != null && input.IsAncestorOf(presenter))
                return true;
            // Uses the standard template part names; a template without them leaves presenter
            // null, which keeps drawing off.
            ScrollViewer host = input.Template == null ? null : input.Template.FindName("PART_ContentHost", input) as ScrollViewer;
            presenter = host == null || host.Template == null ? null : host.Template.FindName("PART_ScrollContentPresenter", host) as ScrollContentPresenter;
            return presenter != null;
        }

        static Rect Fit(Rect region, ImageSource image, double size)
        {
            // Keeps the aspect ratio and caps the picture at both the font size and the cell. For
            // a 30×20 cell, size 16 and a 36×36 image, the scale is 16/36 and the result is 16×16,
            // placed 7 and 2 units in from the cell's corner.
            double width = Math.Min(size, region.Width), height = Math.Min(size, region.Height);
            double scale = Math.Min(width / image.Width, height / image.Height);
            width = image.Width * scale; height = image.Height * scale;
            return new Rect(region.X + (region.Width - width) / 2, region.Y + (region.Height - height) / 2, width, height);
        }

        // Mirror TextBox.CaretIndex. At end-of-text, ask for the preceding
        // character's trailing edge rather than trusting beyond-end bounds.
        Rect CaretBounds()
        {
            int index = input.CaretIndex;
            bool trailing = index == source.Length && index > 0;
            Rect caretRect = input.GetRectFromCharacterIndex(trailing ? index - 1 : index, trailing);
            if (caretRect.IsEmpty || caretRect.X < viewport.Left || caretRect.X > viewport.Right)
                return Rect.Empty;
            double width = Math.Max(1, SystemParameters.CaretWidth);
            // The caret is kept fully inside the viewport: with Right 200 and width 1, an X of 200
            // becomes 199.
            double x = Math.Max(viewport.Left, Math.Min(caretRect.X, viewport.Right - width));
            return new Rect(x, caretRect.Y, width, caretRect.Height);
        }

        // Like SelectionHighlightInfo, emoji occupy ordinary character
        // positions and the typeface supplies two character widths.
        protected override void OnRender(DrawingContext drawing)
        {
            // Also skips the pass between a text change and the Refresh that re-splits it.
            if (!attached || !active || composing || source != input.Text || viewport.IsEmpty)
                return;
            // The outer clip keeps emoji scrolled partly out of view from painting over the box's
            // border.
            drawing.PushClip(new RectangleGeometry(viewport));
            foreach (ColorEmoji.Segment part in segments.Where(p => p.IsEmoji))
            {
                Rect first = input.GetRectFromCharacterIndex(part.Start, false);
                Rect last = input.GetRectFromCharacterIndex(part.Start + part.Length - 1, true);
                // Bounds run from the first character's leading edge to the last character's
                // trailing edge; an emoji whose two ends sit on different lines is skipped.
                if (first.IsEmpty || last.IsEmpty || Math.Abs(first.Y - last.Y) > 1)
                    continue;
                // Min and Abs also cover right-to-left runs where the last edge lies left of the
                // first, and the width is at least 1.
                Rect item = new Rect(Math.Min(first.X, last.X), first.Y, Math.Max(1, Math.Abs(last.X - first.X)), Math.Max(first.Height, last.Height));
                if (!item.IntersectsWith(viewport))
                    continue;
                DrawingImage image = ColorEmoji.Image(part.Key);
                if (image == null)
                    continue;
                // Clipped to the cell, the full-box fill covers only the TextBox's own glyphs for
                // this emoji; with no Background, black is used.
                drawing.PushClip(new RectangleGeometry(item));
                drawing.DrawRectangle(input.Background ?? Brushes.Black, null, new Rect(0, 0, input.ActualWidth, input.ActualHeight));
                // Half-open range overlap: a selection starting at 3 with length 2 touches an
                // emoji at 4 with length 2, since 3 < 6 and 5 > 4.
                if (input.IsSelectionActive && input.SelectionLength > 0 && input.SelectionStart < part.Start + part.Length && input.SelectionStart + input.SelectionLength > part.Start)
                {
                    // Clone gives a modifiable copy, so the shared SelectionBrush, which may be
                    // frozen, is not changed.
                    Brush selection = input.SelectionBrush.Clone();
                    selection.Opacity *= input.SelectionOpacity;
                    drawing.DrawRectangle(selection, null, item);
                }
                // Pops the cell clip, leaving the picture clipped only by the viewport; Fit
                // already keeps it inside the cell.
                drawing.Pop();
                drawing.DrawImage(image, Fit(item, image, input.FontSize));
            }
            // The caret is drawn only with focus, no selection and in the visible phase of the
            // blink.
            if (input.IsKeyboardFocusWithin && input.SelectionLength == 0 && visibleCaret)
            {
                Rect bounds = CaretBounds();
                if (!bounds.IsEmpty)
                    drawing.DrawRectangle(caret ?? input.Foreground, null, bounds);
            }
            // Pops the viewport clip pushed before the loop.
            drawing.Pop();
        }
    }
}

/*
 * Two list hosts that build only the rows near the view. RecyclingRowsList is a ListBox set up for
 * recycled containers and pixel scrolling; callers fill each container through PrepareRow.
 * ViewportRows is a panel inside a ScrollViewer. It keeps a height per item, an estimate until the
 * row is measured, plus running offsets built from them, and it realizes the rows from half a
 * viewport above the visible top to one and a half viewports below it. It corrects the scroll
 * position when rows above the view change height, and it handles arrow, Home, End and paging keys
 * by realizing and focusing the target row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SelreRa
{
    internal sealed class RecyclingRowsList : ListBox
    {
        internal Action<ListBoxItem, object> PrepareRow;

        internal RecyclingRowsList()
        {
            SetValue(ScrollViewer.CanContentScrollProperty, true);
            VirtualizingPanel.SetIsVirtualizing(this, true);
            VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);
            VirtualizingPanel.SetScrollUnit(this, ScrollUnit.Pixel);
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (PrepareRow != null) PrepareRow((ListBoxItem)element, item);
        }

        /// <summary>
        /// Clears what a previous item left on the container before it is reused for another item,
        /// so old content, tooltip or tag never shows on the new row.
        /// </summary>
        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            ListBoxItem row = (ListBoxItem)element;
            row.Content = null;
            row.ToolTip = null;
            row.Tag = null;
            base.ClearContainerForItemOverride(element, item);
        }
    }

    internal sealed class ViewportRows : Panel
    {
        private readonly ScrollViewer scroll;
        private readonly FrameworkElement content;
        /// <summary>
        /// Height given to every row that has not been measured yet.
        /// </summary>
        private readonly double estimate;
        private readonly Dictionary<int, FrameworkElement> realized = new Dictionary<int, FrameworkElement>();
        private object[] items = new object[0];
        private double[] heights = new double[0];
        /// <summary>
        /// offsets has one more entry than items: offsets[i] is the top of row i and the last entry
        /// is the total height, so an empty list has the single entry 0.
        /// </summary>
        private double[] offsets = new double[1];
        private double width = -1;
        /// <summary>
        /// forced keeps one index realized while BringIndexIntoView runs; generation rises on each
        /// SetItems, so a scroll correction queued for the old list is dropped.
        /// </summary>
        private int forced = -1, generation;
        /// <summary>
        /// The first and last index of the band from the last measure, or -1 when the band lay
        /// wholly outside the panel.
        /// </summary>
        private int coveredFirst = -1, coveredLast = -1;
        internal Func<object, int, FrameworkElement> CreateRow;
        internal Action<FrameworkElement> ReleaseRow;
        internal int RealizedCount { get { return realized.Count; } }
        internal int MeasurePassCount { get; private set; }
        internal IEnumerable<object> Items { get { return items; } }
        internal double MeasuredWidth { get { return width; } }

        internal double[] RememberHeights() { return (double[])heights.Clone(); }

        /// <summary>
        /// Ignored unless the item count matches and the width is within half a unit, since row
        /// heights depend on both.
        /// </summary>
        internal void RestoreHeights(double[] previous, double previousWidth)
        {
            if (previous == null || previous.Length != heights.Length || Math.Abs(previousWidth - width) > 0.5) return;
            heights = (double[])previous.Clone();
            Reindex();
            InvalidateMeasure();
        }

        internal ViewportRows(ScrollViewer scroll, FrameworkElement content, double estimate)
        {
            this.scroll = scroll;
            this.content = content;
            this.estimate = estimate;
            // ScrollChanged is handled only while loaded, and unloading hands every realized row
            // to ReleaseRow.
            Loaded += delegate { scroll.ScrollChanged += Scrolled; InvalidateMeasure(); };
            Unloaded += delegate { scroll.ScrollChanged -= Scrolled; ClearRows(); };
            PreviewKeyDown += Navigate;
        }

        internal void SetItems(IEnumerable<object> values)
        {
            ++generation;
            object[] next = values.ToArray();
            // True when the new list starts with the very same objects as the old one, as when
            // items are appended: for old [a, b] and new [a, b, c], realized rows and the heights
            // of a and b are kept, and c gets the estimate. Any other change releases every row
            // and resets all heights.
            bool sameFraming = next.Length >= items.Length && items.Select(delegate(object item, int i) { return object.ReferenceEquals(item, next[i]); }).All(delegate(bool same) { return same; });
            if (!sameFraming) ClearRows();
            double[] previous = Enumerable.Repeat(estimate, next.Length).ToArray();
            if (sameFraming) Array.Copy(heights, previous, heights.Length);
            items = next;
            heights = previous;
            offsets = new double[items.Length + 1];
            Reindex();
            InvalidateMeasure();
        }

        private void Reindex()
        {
            // offsets[0] is never written, so it stays 0; heights [20, 30] give offsets [0, 20,
            // 50].
            for (int i = 0; i < items.Length; ++i) offsets[i + 1] = offsets[i] + heights[i];
        }

        private double Origin()
        {
            // TranslatePoint throws when the panel and content share no visual tree, and 0 is used
            // then.
            try { return TranslatePoint(new Point(), content).Y; } catch (InvalidOperationException) { return 0; }
        }

        private void Scrolled(object sender, ScrollChangedEventArgs e)
        {
            // ScrollChanged bubbles up from nested scroll viewers, so only events raised by this
            // panel's own viewer count.
            if (!object.ReferenceEquals(e.OriginalSource, scroll)) return;
            // A viewport resize always triggers a measure, but scrolling or extent changes do so
            // only when the band now covers different rows, which avoids a measure for every pixel
            // scrolled.
            if (e.ViewportHeightChange != 0 || e.ViewportWidthChange != 0 || ((e.VerticalChange != 0 || e.ExtentHeightChange != 0) && NeedsRows())) InvalidateMeasure();
        }

        private bool NeedsRows()
        {
            if (items.Length == 0) return false;
            double viewport = Math.Max(1, scroll.ViewportHeight), y = scroll.VerticalOffset - Origin();
            // When the band lies wholly above or below the panel, a measure is needed only to drop
            // rows that are still covered.
            if (y + viewport * 1.5 < 0 || y - viewport * 0.5 > offsets[items.Length]) return coveredFirst >= 0;
            return coveredFirst < 0 || IndexAt(y - viewport * 0.5) != coveredFirst || IndexAt(y + viewport * 1.5) != coveredLast;
        }

        private int IndexAt(double y)
        {
            // An exact hit is the row whose top is y; otherwise ~hit - 1 is the last row starting
            // above y. With offsets [0, 20, 50, 80] and y 35, ~hit is 2, so row 1. Negative y
            // reads as 0, and results are clamped to existing rows, so y past the end gives the
            // last row.
            int hit = Array.BinarySearch(offsets, Math.Max(0, y));
            return Math.Max(0, Math.Min(items.Length - 1, hit >= 0 ? hit : ~hit - 1));
        }

        private void RemoveRow(int index)
        {
            FrameworkElement row = realized[index];
            if (ReleaseRow != null) ReleaseRow(row);
            Children.Remove(row);
            realized.Remove(index);
        }

        private void ClearRows()
        {
            foreach (int index in realized.Keys.ToArray()) RemoveRow(index);
            coveredFirst = coveredLast = -1;
        }

        protected override Size MeasureOverride(Size available)
        {
            ++MeasurePassCount;
            // An unbounded width falls back to the content's width, at least 1.
            double measureWidth = double.IsInfinity(available.Width) ? Math.Max(1, content.ActualWidth) : available.Width;
            // At a new width, wrapped rows may change height, so every height goes back to the
            // estimate.
            if (Math.Abs(measureWidth - width) > 0.5)
            {
                width = measureWidth;
                for (int i = 0; i < heights.Length; ++i) heights[i] = estimate;
                Reindex();
            }
            if (items.Length == 0) return new Size(measureWidth, 0);
            double viewport = Math.Max(1, scroll.ViewportHeight), relative = scroll.VerticalOffset - Origin();
            // The row at the top of the view and its current top are kept, so a scroll correction
            // can be computed after rows are measured.
            int anchor = IndexAt(relative);
            double anchorTop = offsets[anchor];
            double originalScroll = scroll.VerticalOffset;
            int first = IndexAt(relative - viewport * 0.5), last = IndexAt(relative + viewport * 1.5);
            bool outside = relative + viewport * 1.5 < 0 || relative - viewport * 0.5 > offsets[items.Length];
            coveredFirst = outside ? -1 : first;
            coveredLast = outside ? -1 : last;
            HashSet<int> wanted = new HashSet<int>();
            if (!outside)
            {
                for (int index = first; index <= last; ++index) wanted.Add(index);
            }
            // The forced row and any row holding keyboard focus stay realized, so focus is not
            // lost when such a row scrolls out of the band.
            if (forced >= 0 && forced < items.Length) wanted.Add(forced);
            foreach (KeyValuePair<int, FrameworkElement> pair in realized)
                if (pair.Value.IsKeyboardFocusWithin) wanted.Add(pair.Key);
            // Rows that are no longer wanted are released before new ones are created.
            foreach (int stale in realized.Keys.Where(delegate(int i) { return !wanted.Contains(i); }).ToArray()) RemoveRow(stale);
            bool measured = false;
            foreach (int index in wanted.OrderBy(delegate(int i) { return i; }))
            {
                FrameworkElement row;
                if (!realized.TryGetValue(index, out row))
                {
                    row = CreateRow(items[index], index);
                    realized.Add(index, row);
                    // Counts realized indices below this one, so Children stays in index order.
                    int position = realized.Keys.Count(delegate(int i) { return i < index; });
                    Children.Insert(position, row);
                }
                row.Measure(new Size(measureWidth, double.PositiveInfinity));
                // At least 1, so the offsets always rise and the binary search in IndexAt stays
                // valid.
                double rowHeight = Math.Max(1, row.DesiredSize.Height);
                if (Math.Abs(rowHeight - heights[index]) > 0.1)
                {
                    heights[index] = rowHeight;
                    measured = true;
                }
            }
            if (measured)
            {
                Reindex();
                // How far the anchor row's top moved because rows above it got new heights. For
                // example, if it moved from 400 to 410, an offset of 1000 becomes 1010, so the
                // visible content does not jump.
                double correction = offsets[anchor] - anchorTop;
                int revision = generation;
                // Applied later, and only while loaded, for the same item list, and if the user
                // has not scrolled meanwhile. It is skipped when the panel's top is below the
                // viewport top.
                if (relative >= 0 && Math.Abs(correction) > 0.1) Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (IsLoaded && revision == generation && Math.Abs(scroll.VerticalOffset - originalScroll) < 0.1)
                        scroll.ScrollToVerticalOffset(originalScroll + correction);
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            return new Size(measureWidth, offsets[items.Length]);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (KeyValuePair<int, FrameworkElement> pair in realized)
                pair.Value.Arrange(new Rect(0, offsets[pair.Key], finalSize.Width, heights[pair.Key]));
            return finalSize;
        }

        internal FrameworkElement BringIndexIntoView(int index)
        {
            if (index < 0 || index >= items.Length) return null;
            // The first layout pass realizes and measures the target row, so its offset is exact
            // before scrolling. The second pass realizes the band around the new position. The
            // result is null when the index is out of range.
            forced = index;
            InvalidateMeasure();
            scroll.UpdateLayout();
            // Scrolls so the row's top lines up with the viewport top.
            scroll.ScrollToVerticalOffset(Origin() + offsets[index]);
            scroll.UpdateLayout();
            FrameworkElement row;
            realized.TryGetValue(index, out row);
            forced = -1;
            return row;
        }

        private void Navigate(object sender, KeyEventArgs e)
        {
            KeyValuePair<int, FrameworkElement> focused = realized.FirstOrDefault(delegate(KeyValuePair<int, FrameworkElement> pair) { return pair.Value.IsKeyboardFocusWithin; });
            if (focused.Value == null) return;
            int index = focused.Key;
            switch (e.Key)
            {
                case Key.Down: ++index; break;
                case Key.Up: --index; break;
                case Key.Home: index = 0; break;
                case Key.End: index = items.Length - 1; break;
                // Next and Prior are Page Down and Page Up: the target is the row one viewport
                // height below or above the focused row's top.
                case Key.Next: index = IndexAt(offsets[index] + scroll.ViewportHeight); break;
                case Key.Prior: index = IndexAt(offsets[index] - scroll.ViewportHeight); break;
                default: return;
            }
            // Moves past either end are left unhandled, so default key handling still applies.
            if (index < 0 || index >= items.Length) return;
            FrameworkElement next = BringIndexIntoView(index);
            if (next != null)
            {
                // Focuses the row itself or, when it cannot take focus, its first focusable
                // descendant.
                if (!next.Focus()) next.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                e.Handled = true;
            }
        }
    }
}

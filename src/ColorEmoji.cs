/*
 * Replaces emoji in a TextBlock's text with vector images and leaves the rest as ordinary runs.
 * The artwork index is read once, on a background task, from a gzip-compressed JSON resource.
 * Callers first show the plain text, and once that task succeeds the text is split again on the
 * dispatcher into plain runs and emoji clusters. Split walks the text one cluster at a time and
 * builds a hyphenated hex key for lookup, and Image turns that icon's node tree into a frozen
 * DrawingImage kept in a small lock-guarded cache. If loading fails, the queued replacement never
 * runs and the plain text stays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace SelreRa
{
    // Emoji artwork is embedded as compressed vector paths.  Text itself
    // remains ordinary WPF geometry.
    internal static class ColorEmoji
    {
        /// <summary>
        /// A piece of the split text: Start and Length count UTF-16 code units in the string passed
        /// to Split, and Key is set only for emoji clusters.
        /// </summary>
        internal sealed class Segment
        {
            internal int Start;
            internal int Length;
            internal string Text;
            internal string Key;
            internal bool IsEmoji { get { return Key != null; } }
        }

        /// <summary>
        /// Paths holds path-markup strings indexed by drawing nodes, Matrices holds six-number
        /// arrays indexed by transform slots, and Icons maps a cluster key to an array of
        /// pictograph flag, width, height and root drawing node.
        /// </summary>
        private sealed class Data
        {
            internal string[] Paths;
            internal object[] Matrices;
            internal Dictionary<string, object> Icons;
        }

        private sealed class Cached
        {
            internal DrawingImage Image;
            internal DateTime Used;
        }

        /// <summary>
        /// Lazy runs the factory once, so every caller shares one load task. Reading Exception in
        /// the fault-only continuation marks the failure as observed, so it is logged rather than
        /// left as an unobserved task exception.
        /// </summary>
        private static readonly Lazy<Task<Data>> data = new Lazy<Task<Data>>(() =>
        {
            var task = Task.Run(new Func<Data>(Load));
            task.ContinueWith(done => {
                var ignored = done.Exception;
                Log.Info("emoji", "resource_unavailable", "Emoji resource could not be loaded; preserving original text.");
            }, TaskContinuationOptions.OnlyOnFaulted);
            return task;
        });

        private const int CacheLimit = 128;
        private static readonly object cacheLock = new object();
        private static readonly Dictionary<string, Cached> cache =
            new Dictionary<string, Cached>(StringComparer.Ordinal);
        /// <summary>
        /// Records the string given to SetText, so Original can return it however the inlines were
        /// rebuilt afterwards.
        /// </summary>
        private static readonly DependencyProperty OriginalProperty =
            DependencyProperty.RegisterAttached("OriginalEmojiText", typeof(string),
                typeof(ColorEmoji), new PropertyMetadata(null));

        // Starts the resource load without blocking the UI.
        internal static Task Ready { get { return data.Value; } }

        internal static void Preload()
        {
            var ignored = data.Value;
        }

        /// <summary>
        /// Falls back to Text when SetText was never used on this TextBlock.
        /// </summary>
        internal static string Original(TextBlock target)
        {
            return (string)target.GetValue(OriginalProperty) ?? target.Text;
        }

        /// <summary>
        /// Runs on the thread pool. Any exception here fails the shared task, which makes
        /// AfterReady drop every pending replacement.
        /// </summary>
        private static Data Load()
        {
            using (var raw = typeof(ColorEmoji).Assembly.GetManifestResourceStream(
                "SelreRa.Emoji.vectors.json.gz"))
            {
                if (raw == null) throw new InvalidDataException("Embedded emoji vectors missing");
                using (var gzip = new GZipStream(raw, CompressionMode.Decompress))
                using (var reader = new StreamReader(gzip, Encoding.UTF8))
                {
                    // The text is read in 8192-char chunks and the size bound is checked before
                    // each append, so an oversized resource is rejected before all of it is held
                    // in memory.
                    var buffer = new char[8192]; var text = new StringBuilder(); int n;
                    while ((n = reader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (text.Length + n > 12582912)
                            throw new InvalidDataException("Emoji resource exceeds its bound");
                        text.Append(buffer, 0, n);
                    }
                    var json = text.ToString();
                    var serializer = new JavaScriptSerializer { MaxJsonLength = 12582912, RecursionLimit = 96 };
                    // The casts assume an object root with "paths", "matrices" and "icons"
                    // entries; a missing key or another shape throws and fails the load like the
                    // explicit checks below.
                    var root = (Dictionary<string, object>)serializer.DeserializeObject(json);
                    if (Convert.ToInt32(root["version"]) != 1)
                        throw new InvalidDataException("Unsupported emoji resource");
                    var d = new Data {
                        Paths = ((object[])root["paths"]).Cast<string>().ToArray(),
                        Matrices = (object[])root["matrices"],
                        Icons = (Dictionary<string, object>)root["icons"]
                    };
                    // The icon count must match exactly and the path table has an upper bound;
                    // either mismatch rejects the whole resource.
                    if (d.Icons.Count != 4009 || d.Paths.Length > 20000)
                        throw new InvalidDataException("Emoji resource index differs");
                    return d;
                }
            }
        }

        /// <summary>
        /// Cheap prefilter: any surrogate, and so any character outside the BMP, or one of the
        /// listed BMP symbols makes the text worth splitting. When it returns false, Split, SetText
        /// and Append never touch the resource task.
        /// </summary>
        private static bool Candidate(string text)
        {
            foreach (char c in text)
                if (char.IsSurrogate(c) || c == '©' || c == '®' || c == '‼' ||
                    c == '⁉' || c == '™' || c == 'ℹ' || c == '\u20E3' ||
                    (c >= '\u2190' && c <= '\u27FF') || (c >= '⬀' && c <= '⯿') ||
                    c == '〰' || c == '〽' || c == '㊗' || c == '㊙')
                    return true;
            return false;
        }

        /// <summary>
        /// Reads one code point at index and reports in count how many UTF-16 units it used. A lone
        /// or misordered surrogate is returned as its own unit value with count 1, so the walk
        /// always advances.
        /// </summary>
        private static int Scalar(string text, int index, out int count)
        {
            count = 1;
            char first = text[index];
            if (char.IsHighSurrogate(first) && index + 1 < text.Length &&
                char.IsLowSurrogate(text[index + 1]))
            {
                count = 2;
                return char.ConvertToUtf32(first, text[index + 1]);
            }
            return first;
        }

        /// <summary>
        /// True for code points that extend the preceding cluster: VS15 and VS16, the combining
        /// keycap, the five skin-tone modifiers, tag characters and any Unicode combining-mark
        /// category.
        /// </summary>
        private static bool Mark(int c)
        {
            if (c == 0xFE0E || c == 0xFE0F || c == 0x20E3 ||
                (c >= 0x1F3FB && c <= 0x1F3FF) || (c >= 0xE0020 && c <= 0xE007F))
                return true;
            var category = c <= 0xFFFF
                ? CharUnicodeInfo.GetUnicodeCategory((char)c)
                : CharUnicodeInfo.GetUnicodeCategory(char.ConvertFromUtf32(c), 0);
            return category == System.Globalization.UnicodeCategory.NonSpacingMark ||
                category == System.Globalization.UnicodeCategory.SpacingCombiningMark ||
                category == System.Globalization.UnicodeCategory.EnclosingMark;
        }

        /// <summary>
        /// Null becomes empty, which yields no segments. Unmatched clusters are not emitted one by
        /// one: plain marks where the pending plain run starts, and that run is flushed only before
        /// an emoji segment or at the end.
        /// </summary>
        internal static Segment[] Split(string text)
        {
            text = text ?? "";
            var parts = new List<Segment>();
            if (!Candidate(text))
            {
                if (text.Length > 0) parts.Add(new Segment { Text = text, Length = text.Length });
                return parts.ToArray();
            }
            // Blocks until the load task finishes; on the Append path it has already completed. If
            // the load failed, GetResult rethrows its exception.
            var current = data.Value.GetAwaiter().GetResult();
            int plain = 0, i = 0;
            while (i < text.Length)
            {
                int start = i, n;
                int value = Scalar(text, i, out n); i += n;
                // Two consecutive regional indicators form one flag cluster; a lone one stays a
                // cluster of its own.
                bool regional = value >= 0x1F1E6 && value <= 0x1F1FF;
                if (regional && i < text.Length)
                {
                    int second = Scalar(text, i, out n);
                    if (second >= 0x1F1E6 && second <= 0x1F1FF) i += n;
                }
                // Extends the cluster with marks, and with a zero-width joiner plus the single
                // code point after it. A joiner in the text's last unit is not taken, so the
                // cluster ends before it.
                while (i < text.Length)
                {
                    int marker = Scalar(text, i, out n);
                    if (Mark(marker)) i += n;
                    else if (marker == 0x200D && i + n < text.Length)
                    {
                        i += n; int ignored; Scalar(text, i, out ignored); i += ignored;
                    }
                    else break;
                }
                string cluster = text.Substring(start, i - start);
                // Bare ambiguous emoji keep their text glyphs unless the resource
                // marks them as pictographs; VS16, skin tones, sequences and flags
                // become art, VS15 keeps text.
                bool forcePictograph = false; bool selector = false;
                // The key is the lowercase hex code points joined by hyphens, with variation
                // selectors dropped. Example: "1️⃣" is 0x31, 0xFE0F, 0x20E3, which gives key
                // "31-20e3" with forcePictograph set; man, joiner, woman gives "1f468-200d-1f469".
                var keyParts = new System.Text.StringBuilder();
                for (int r = 0; r < cluster.Length; )
                {
                    int code = Scalar(cluster, r, out n); r += n;
                    if (code == 0xFE0F) forcePictograph = true;
                    if (code == 0xFE0E) selector = true;
                    if (code == 0xFE0E || code == 0xFE0F) continue;
                    if (keyParts.Length > 0) keyParts.Append('-');
                    keyParts.Append(code.ToString("x", CultureInfo.InvariantCulture));
                }
                string key = keyParts.ToString();
                object icon;
                // Element 0 of the icon entry is the pictograph flag. A cluster becomes art when
                // that flag is true or VS16 was present, and never when VS15 appeared anywhere in
                // it.
                if (!selector && current.Icons.TryGetValue(key, out icon) &&
                    ((bool)((object[])icon)[0] || forcePictograph))
                {
                    if (start > plain)
                        parts.Add(new Segment { Start = plain, Length = start - plain,
                            Text = text.Substring(plain, start - plain) });
                    parts.Add(new Segment { Start = start, Length = i - start, Text = cluster, Key = key });
                    plain = i;
                }
            }
            // Covers trailing plain text and the case where no cluster matched, which returns the
            // whole text as one plain segment.
            if (plain < text.Length)
                parts.Add(new Segment { Start = plain, Length = text.Length - plain, Text = text.Substring(plain) });
            return parts.ToArray();
        }

        /// <summary>
        /// The plain text and the accessible name are set at once, so the block reads correctly
        /// before the artwork arrives and without it. For candidate text the inlines are cleared
        /// and rebuilt through Append; ready runs immediately only when there is nothing to
        /// replace.
        /// </summary>
        internal static void SetText(TextBlock target, string text, Action ready = null)
        {
            text = text ?? "";
            target.SetValue(OriginalProperty, text);
            target.Text = text;
            AutomationProperties.SetName(target, text);
            if (!Candidate(text)) { if (ready != null) ready(); return; }
            target.Inlines.Clear();
            Append(target, text, null, null, ready);
        }

        /// <summary>
        /// Adds a styled span that shows the text as one run right away, then queues its
        /// replacement by split runs and images; the span is returned so callers can keep styling
        /// it.
        /// </summary>
        internal static Span Append(TextBlock owner, string text, double? size = null,
            Brush ink = null, Action ready = null)
        {
            var lineSpan = new Span();
            if (size.HasValue) lineSpan.FontSize = size.Value;
            if (ink != null) lineSpan.Foreground = ink;
            owner.Inlines.Add(lineSpan);
            lineSpan.Inlines.Add(new Run(text ?? ""));
            if (!Candidate(text ?? "")) { if (ready != null) ready(); return lineSpan; }
            AfterReady(owner, () =>
            {
                // A span removed from its TextBlock before the load finished, for example by a
                // later SetText clearing the inlines, is left alone.
                if (lineSpan.Parent == null) return;
                lineSpan.Inlines.Clear();
                foreach (var part in Split(text))
                {
                    if (!part.IsEmoji) { lineSpan.Inlines.Add(new Run(part.Text)); continue; }
                    var image = new System.Windows.Controls.Image {
                        Source = Image(part.Key), Stretch = Stretch.Uniform,
                        IsHitTestVisible = false, Focusable = false
                    };
                    // A fixed size makes a square image; otherwise both sides are bound to the
                    // owner's FontSize, so the art follows later font changes.
                    if (size.HasValue) image.Width = image.Height = size.Value;
                    else
                    {
                        BindingOperations.SetBinding(image, FrameworkElement.WidthProperty,
                            new Binding("FontSize") { Source = owner });
                        BindingOperations.SetBinding(image, FrameworkElement.HeightProperty,
                            new Binding("FontSize") { Source = owner });
                    }
                    // Each image carries its cluster text as its automation name, so the emoji is
                    // still read out.
                    AutomationProperties.SetName(image, part.Text);
                    lineSpan.Inlines.Add(new InlineUIContainer(image)
                    { BaselineAlignment = BaselineAlignment.Center });
                }
                owner.InvalidateMeasure();
                if (ready != null) ready();
            });
            return lineSpan;
        }

        /// <summary>
        /// When the task has already succeeded, the action runs synchronously on the caller's
        /// thread, and a completed but failed task drops it. Otherwise a thread-pool continuation
        /// posts the action to the owner's dispatcher at Loaded priority, and drops it if the load
        /// failed or the dispatcher is shutting down.
        /// </summary>
        private static void AfterReady(DispatcherObject owner, Action action)
        {
            var task = data.Value;
            if (task.IsCompleted)
            {
                if (task.Status == TaskStatus.RanToCompletion) action();
                return;
            }
            task.ContinueWith(done =>
            {
                // ContinueWith may run after shutdown.
                if (done.Status != TaskStatus.RanToCompletion) return;
                if (!owner.Dispatcher.HasShutdownStarted)
                    owner.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Loaded, action);
            }, TaskScheduler.Default);
        }

        private static double Number(object value)
        {
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Colours are packed as one ARGB integer with alpha in the high byte: 0x80FF0000 gives
        /// alpha 0x80, red 0xFF, green and blue 0. Zero means no brush. The brush is frozen so the
        /// finished drawing can be frozen and shared.
        /// </summary>
        private static Brush Ink(object value)
        {
            uint argb = Convert.ToUInt32(value, CultureInfo.InvariantCulture);
            if (argb == 0) return null;
            var brush = new SolidColorBrush(Color.FromArgb(
                (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// A negative index means no transform. Otherwise the six numbers are M11, M12, M21, M22,
        /// OffsetX and OffsetY, in Matrix constructor order.
        /// </summary>
        private static Transform Transform(Data current, int index)
        {
            if (index < 0) return null;
            var m = (object[])current.Matrices[index];
            return new MatrixTransform(new Matrix(
                Number(m[0]), Number(m[1]), Number(m[2]),
                Number(m[3]), Number(m[4]), Number(m[5])));
        }

        /// <summary>
        /// Unions the listed shapes into one clip geometry; a null or empty list gives null,
        /// meaning no clip.
        /// </summary>
        private static Geometry Clip(Data current, object raw)
        {
            if (raw == null) return null;
            Geometry combined = null;
            foreach (object item in (object[])raw)
            {
                var g = Shape(current, (object[])item);
                combined = combined == null ? g :
                    new CombinedGeometry(GeometryCombineMode.Union, combined, g);
            }
            return combined;
        }

        /// <summary>
        /// Node kind 0 is a path, with its path index at 1 and its transform slot at 5. Any other
        /// kind takes the union of the clip list at 4, or an empty geometry, with its transform
        /// slot at 2.
        /// </summary>
        private static Geometry Shape(Data current, object[] node)
        {
            Geometry geometry;
            if (Convert.ToInt32(node[0]) == 0)
                geometry = Geometry.Parse(current.Paths[Convert.ToInt32(node[1])]);
            else geometry = Clip(current, node[4]) ?? Geometry.Empty;
            int transform = Convert.ToInt32(node[Convert.ToInt32(node[0]) == 0 ? 5 : 2]);
            if (transform >= 0)
            {
                geometry = geometry.Clone();
                // Parsed geometry is frozen, so it is cloned before a
                // transform is set.
                geometry.Transform = Transform(current, transform);
            }
            return geometry;
        }

        /// <summary>
        /// Kind 1 is a group: opacity at 1, transform slot at 2, clip list at 3 and children at 4,
        /// drawn recursively. Otherwise it is a path: path index at 1, fill colour at 2, stroke
        /// colour at 3, opacity at 4, transform slot at 5 and clip list at 6. Every node gets its
        /// own DrawingGroup, so its opacity, transform and clip apply to it alone.
        /// </summary>
        private static Drawing Draw(Data current, object[] node)
        {
            bool group = Convert.ToInt32(node[0]) == 1;
            var drawing = new DrawingGroup();
            if (group)
            {
                foreach (object item in (object[])node[4])
                    drawing.Children.Add(Draw(current, (object[])item));
                drawing.Opacity = Number(node[1]);
                drawing.Transform = Transform(current, Convert.ToInt32(node[2]));
                drawing.ClipGeometry = Clip(current, node[3]);
            }
            else
            {
                var g = Geometry.Parse(current.Paths[Convert.ToInt32(node[1])]);
                Brush stroke = Ink(node[3]);
                // The one-unit, round-capped pen exists only when element 3 is non-zero and takes
                // its brush from that colour; element 2 fills the path.
                Pen pen = stroke == null ? null : new Pen(stroke, 1.0) {
                    StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, MiterLimit = 10.0 };
                drawing.Children.Add(new GeometryDrawing(Ink(node[2]), pen, g));
                drawing.Opacity = Number(node[4]);
                drawing.Transform = Transform(current, Convert.ToInt32(node[5]));
                drawing.ClipGeometry = Clip(current, node[6]);
            }
            return drawing;
        }

        /// <summary>
        /// The key must come from Split, because a key missing from Icons throws. The lock is
        /// released while the drawing is built, so two threads may build the same key at once, and
        /// the later insert replaces the earlier entry.
        /// </summary>
        internal static DrawingImage Image(string key)
        {
            var current = data.Value.GetAwaiter().GetResult();
            lock (cacheLock)
            {
                Cached found;
                if (cache.TryGetValue(key, out found))
                {
                    found.Used = DateTime.UtcNow;
                    return found.Image;
                }
            }
            var icon = (object[])current.Icons[key];
            double width = Number(icon[1]), height = Number(icon[2]);
            var root = new DrawingGroup();
            // Reserve the full color-emoji cell, so side bearings cannot leave
            // adjacent presentation text visually inside the artwork's margins.
            root.ClipGeometry = new RectangleGeometry(new Rect(0, 0, width, height));
            // WPF drawings have intrinsic bounds independent of the group clip;
            // this transparent rectangle keeps the whole cell in the bounds.
            root.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
                new RectangleGeometry(new Rect(0, 0, width, height))));
            root.Children.Add(Draw(current, (object[])icon[3]));
            var image = new DrawingImage(root);
            image.Freeze();
            lock (cacheLock)
            {
                var now = DateTime.UtcNow;
                // Entries unused for more than ten minutes go first, then least recently used ones
                // until there is room. Example: at 128 entries with none stale, the oldest is
                // removed and the new entry brings the count back to 128.
                foreach (var stale in cache.Where(p => now - p.Value.Used > TimeSpan.FromMinutes(10))
                    .Select(p => p.Key).ToArray()) cache.Remove(stale);
                while (cache.Count >= CacheLimit)
                    cache.Remove(cache.OrderBy(p => p.Value.Used).First().Key);
                cache[key] = new Cached { Image = image, Used = now };
                return image;
            }
        }

        /// <summary>
        /// Reads the count under the same lock Image uses for its updates.
        /// </summary>
        internal static int CachedImages { get { lock (cacheLock) return cache.Count; } }
    }
}

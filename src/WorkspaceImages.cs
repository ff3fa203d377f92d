/*
 * Loads PNG images by name from zip archives embedded as assembly resources, decodes them at a
 * pixel width that fits the screen's scale, and caches each result under its name and width.
 * Pixels turns a layout size into that width. LoadAsync answers from the cache at once, or reads
 * on the thread pool with at most two reads running together, and Read does the unzipping and
 * decoding. Dispose cancels loads that are queued or running and empties the cache.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SelreRa
{
    internal sealed class WorkspaceImages : IDisposable
    {
        /// <summary>
        /// Uses the larger of the horizontal and vertical device scale, or 1 when the visual has no
        /// presentation source, then rounds up to a multiple of 8 and clamps to 16–512; for
        /// example, 40 at scale 1.25 gives 50, which rounds up to 56.
        /// </summary>
        internal static int Pixels(Visual target, double dips)
        {
            PresentationSource source = PresentationSource.FromVisual(target);
            double scale = source != null && source.CompositionTarget != null ? Math.Max(source.CompositionTarget.TransformToDevice.M11, source.CompositionTarget.TransformToDevice.M22) : 1;
            return Math.Max(16, Math.Min(512, (int)Math.Ceiling(dips * scale / 8) * 8));
        }

        internal Task<BitmapSource> LoadAsync(string icon, int pixels, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            lifetime.Token.ThrowIfCancellationRequested();
            BitmapSource cached;
            // A cache hit returns a finished task without using the thread pool.
            if (cache.TryGet(icon + "@" + pixels, out cached)) return Task.FromResult(cached);
            return Task.Run(async delegate
            {
                // The linked token lets either the caller or Dispose cancel the wait, the read and
                // the caching step.
                using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token))
                {
                    // Only two reads run at once, and the finally block returns the slot even when
                    // a read is cancelled or throws.
                    await slots.WaitAsync(linked.Token).ConfigureAwait(false);
                    try
                    {
                        linked.Token.ThrowIfCancellationRequested();
                        string key = icon + "@" + pixels;
                        BitmapSource bitmap;
                        // Checked again after the wait, because another load of the same key may
                        // have filled the cache meanwhile.
                        if (cache.TryGet(key, out bitmap)) return bitmap;
                        bitmap = Read(icon + ".png", pixels, linked.Token);
                        linked.Token.ThrowIfCancellationRequested();
                        cache.Put(key, bitmap, TimeSpan.FromHours(6));
                        return bitmap;
                    }
                    finally
                    {
                        slots.Release();
                    }
                }
            }, token);
        }

        private static BitmapSource Read(string key, int pixels, CancellationToken token)
        {
            // The honors archive is searched before the game icons archive, so on a duplicate
            // entry name the honors image wins.
            foreach (string name in new[] { "SelreRa.QueryHonors.zip", "SelreRa.QueryGameIcons.zip" })
            {
                token.ThrowIfCancellationRequested();
                using (Stream resource = typeof(WorkspaceImages).Assembly.GetManifestResourceStream(name))
                {
                    if (resource == null) continue;
                    using (ZipArchive archive = new ZipArchive(resource, ZipArchiveMode.Read))
                    {
                        ZipArchiveEntry entry = archive.GetEntry(key);
                        if (entry == null) continue;
                        using (Stream png = entry.Open())
                        using (MemoryStream buffered = new MemoryStream())
                        {
                            png.CopyTo(buffered);
                            token.ThrowIfCancellationRequested();
                            buffered.Position = 0;
                            BitmapImage bitmap = new BitmapImage();
                            bitmap.BeginInit();
                            // OnLoad decodes the whole image inside EndInit, so the buffer can be
                            // disposed when this block ends; the decode width fixes the output
                            // width, and the height follows the aspect ratio.
                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                            bitmap.DecodePixelWidth = pixels;
                            bitmap.StreamSource = buffered;
                            bitmap.EndInit();
                            // Freezing lets a bitmap built on a pool thread be used from the UI
                            // thread.
                            bitmap.Freeze();
                            return bitmap;
                        }
                    }
                }
            }
            // Reached when no archive holds the entry.
            return null;
        }

        public void Dispose()
        {
            // Cancelling the lifetime makes queued and later loads throw instead of reading.
            lifetime.Cancel();
            cache.Clear();
        }

        private readonly BitmapLru cache = new BitmapLru(16L * 1024 * 1024);
        private readonly SemaphoreSlim slots = new SemaphoreSlim(2, 2);
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    }
}

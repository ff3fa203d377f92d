/*
 * Keeps a workshop item's notes between runs and refreshes them through the cache. NotesCache
 * stores the last notes read as JSON in the launcher's data folder, so the main window has notes
 * to show before any network read and while offline. NotesService reads the item's details from a
 * source, reuses the cached change note when it already belongs to the same update, otherwise reads
 * the latest one, saves the result and falls back to the cached copy, marked offline, when the
 * source cannot be read. NotesApi is that refresh for the launcher's own map.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SelreRa
{
    /// <summary>
    /// Notes as the cache file gave them back.
    /// </summary>
    public sealed class CachedNotes : WorkshopNotes { }
    public sealed class NotesCache
    {
        public static string DefaultPath { get { return Path.Combine(Preferences.DataDirectory, "workshop-notes-" + Game.WorkshopId + ".json"); } }
        private readonly string path, workshopId;
        public NotesCache(string path, string workshopId) { this.path = path; this.workshopId = workshopId; }
        /// <summary>
        /// Null when there is no file, it cannot be read or parsed, or it holds another item.
        /// </summary>
        public CachedNotes Load()
        {
            try
            {
                if (!File.Exists(path)) return null;
                CachedNotes notes = new JavaScriptSerializer().Deserialize<CachedNotes>(File.ReadAllText(path, Encoding.UTF8));
                return notes != null && notes.WorkshopId == workshopId ? notes : null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException)
            {
                Log.Info("notes", "cache_unreadable", ex.GetType().Name);
                return null;
            }
        }
        /// <summary>
        /// The file is swapped only after the temp file is fully written, as Preferences.Save does.
        /// </summary>
        public void Save(WorkshopNotes notes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temp = path + ".tmp";
            File.WriteAllText(temp, new JavaScriptSerializer().Serialize(notes), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
    }
    public sealed class NotesService
    {
        private readonly INotesSource source;
        private readonly NotesCache cache;
        private readonly Func<long> now;
        public NotesService(INotesSource source, NotesCache cache, Func<long> now) { this.source = source; this.cache = cache; this.now = now; }
        /// <summary>
        /// The details are always read. The change log is read again unless the cache holds a
        /// current change note of the same update and force is off; when only the change log
        /// fails, the cached note of the item is kept and ChangesUnavailable set. When the details
        /// fail, the cached notes come back Offline, or the failure is thrown if there are none.
        /// Cancellation always throws.
        /// </summary>
        public NotesResult Refresh(bool force, CancellationToken token)
        {
            CachedNotes cached = cache.Load();
            WorkshopNotes notes;
            try { notes = source.Metadata(token); }
            catch (Exception ex)
            {
                token.ThrowIfCancellationRequested();
                if (cached == null) throw;
                Log.Info("notes", "details_unavailable", ex.GetType().Name + ": " + ex.Message);
                return new NotesResult { Notes = cached, Offline = true };
            }
            notes.CheckedUnix = now();
            bool unavailable = false;
            if (!force && cached != null && cached.ChangesCurrent && cached.UpdatedUnix == notes.UpdatedUnix) CopyChange(cached, notes);
            else
            {
                try
                {
                    ChangeNote latest = source.LatestChange(token);
                    if (latest != null) { notes.ChangeText = NotesText.Normalize(latest.Text); notes.ChangePublishedUnix = latest.PublishedUnix; notes.ChangeFetchedUnix = now(); }
                }
                catch (Exception ex)
                {
                    token.ThrowIfCancellationRequested();
                    Log.Info("notes", "changes_unavailable", ex.GetType().Name + ": " + ex.Message);
                    unavailable = true;
                    if (cached != null) CopyChange(cached, notes);
                }
            }
            // A change note is current when it was published with or after the item's latest
            // update.
            notes.ChangesCurrent = notes.ChangeFetchedUnix > 0 && notes.ChangePublishedUnix >= notes.UpdatedUnix;
            try { cache.Save(notes); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Log.Info("notes", "cache_save_failed", ex.GetType().Name); }
            return new NotesResult { Notes = notes, ChangesUnavailable = unavailable };
        }
        private static void CopyChange(WorkshopNotes from, WorkshopNotes to)
        {
            to.ChangeText = from.ChangeText; to.ChangePublishedUnix = from.ChangePublishedUnix; to.ChangeFetchedUnix = from.ChangeFetchedUnix;
        }
    }
    public static class NotesApi
    {
        /// <summary>
        /// The launcher map's notes, refreshed through the cache at NotesCache.DefaultPath on the
        /// thread pool.
        /// </summary>
        public static Task<NotesResult> CurrentAsync(CancellationToken token, bool force = false)
        {
            var service = new NotesService(new SteamNotesSource(Game.WorkshopId), new NotesCache(NotesCache.DefaultPath, Game.WorkshopId), () => WorkshopNotes.Now);
            return Task.Run(() => service.Refresh(force, token), token);
        }
    }
}

/*
 * Fetches public profile names and avatars by id, with one shared fetch per id, and caches the
 * results in memory and optionally in a directory on disk. LoadAsync returns unexpired cached
 * entries directly. Otherwise it joins or starts a background task that loads the disk cache once,
 * waits for one of four slots and queries each host in turn. The cache, pending and dirty state
 * are all guarded by gate. When a directory is set, a timer runs Maintain to trim and save the
 * cache and prune the avatar files that SaveAvatar writes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SelreRa
{
    internal sealed class PublicSteamProfileStore : IDisposable
    {
        /// <summary>
        /// Caps the in-memory cache, the number of entries accepted from a saved file, and the
        /// number of avatar files kept.
        /// </summary>
        private const int Limit = 512;
        private readonly Func<string, CancellationToken, byte[]> read;
        private readonly string directory;
        private readonly Timer maintenance;
        /// <summary>
        /// Set the first time LoadDisk runs, even if reading fails, so the disk is read at most
        /// once.
        /// </summary>
        private bool loaded;
        private bool dirty;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so that overlapping timer callbacks return instead of
        /// running Maintain twice.
        /// </summary>
        private int maintaining;

        /// <summary>
        /// With persist false the directory is null, so nothing touches the disk and no timer is
        /// created.
        /// </summary>
        internal PublicSteamProfileStore(Func<string, CancellationToken, byte[]> read, bool persist)
            : this(read, persist ? Path.Combine(Preferences.DataDirectory, "public-steam-cache") : null) { }
        private readonly object gate = new object();
        private readonly Dictionary<string, PublicSteamProfile> cache = new Dictionary<string, PublicSteamProfile>();
        /// <summary>
        /// Concurrent callers for the same id share one task; the entry is removed when that task
        /// ends.
        /// </summary>
        private readonly Dictionary<string, Task<PublicSteamProfile>> pending = new Dictionary<string, Task<PublicSteamProfile>>();
        private readonly SemaphoreSlim slots = new SemaphoreSlim(4, 4);
        internal PublicSteamProfileStore(Func<string, CancellationToken, byte[]> read, string cacheDirectory)
        {
            this.read = read;
            if (cacheDirectory != null)
            {
                directory = Path.GetFullPath(cacheDirectory);
                maintenance = new Timer(Maintain, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
            }
        }
        public void Dispose() { if (maintenance != null) maintenance.Dispose(); }
        /// <summary>
        /// Only changes an entry already cached, keeping its old expiry; unknown ids are ignored.
        /// </summary>
        internal void PreferAvatar(string id, string url)
        {
            PublicSteamProfile old;
            lock (gate) if (cache.TryGetValue(id, out old)) { old.Avatar = url; dirty = true; }
        }

        /// <summary>
        /// A name is a placeholder if it equals the id, or the id minus a fixed base in decimal: an
        /// id of that base plus 22 makes "22" a placeholder.
        /// </summary>
        private static bool PlaceholderName(string name, string id)
        {
            if (string.Equals(name, id, StringComparison.Ordinal)) return true;
            const ulong Base = 76561197960265728UL;
            return string.Equals(name, (ulong.Parse(id, System.Globalization.CultureInfo.InvariantCulture) - Base).ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }

        internal Task<PublicSteamProfile> LoadAsync(string id, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Task<PublicSteamProfile> running;
            lock (gate)
            {
                PublicSteamProfile fresh;
                // Unexpired entries with placeholder names are skipped here, so they are fetched
                // again.
                if (cache.TryGetValue(id, out fresh) && fresh.Expires > DateTime.UtcNow.Ticks && !PlaceholderName(fresh.Name, id))
                {
                    // Refreshing Used keeps this entry among those Trim retains.
                    fresh.Used = DateTime.UtcNow.Ticks;
                    return Task.FromResult(fresh);
                }
                if (!pending.TryGetValue(id, out running))
                {
                    var done = new TaskCompletionSource<PublicSteamProfile>();
                    running = done.Task;
                    pending.Add(id, running);
                    Task.Run(async delegate
                    {
                        try
                        {
                            LoadDisk();
                            PublicSteamProfile persisted;
                            // The disk load may have supplied a usable entry, in which case no
                            // request is made.
                            lock (gate) if (cache.TryGetValue(id, out persisted) && persisted.Expires > DateTime.UtcNow.Ticks && !PlaceholderName(persisted.Name, id)) { done.TrySetResult(persisted); return; }
                            // With a disk cache, the shared fetch ignores the first caller's
                            // token, so it finishes and is stored even if that caller cancels.
                            // Without one, that token cancels the fetch for every caller sharing
                            // it.
                            var wait = (directory == null ? token : CancellationToken.None);
                            await slots.WaitAsync(wait).ConfigureAwait(false);
                            PublicSteamProfile result = null;
                            try
                            {
                                string accountId = (ulong.Parse(id, System.Globalization.CultureInfo.InvariantCulture) - 76561197960265728UL).ToString(System.Globalization.CultureInfo.InvariantCulture);
                                string avatar = "", publicAvatar = "", profileName = "";
                                // Hosts are tried in order until one gives both a real name and a
                                // non-fallback avatar.
                                string[] hosts = { "my.steamchina.com", "steamcommunity.com" };
                                foreach (string host in hosts)
                                {
                                    wait.ThrowIfCancellationRequested();
                                    try
                                    {
                                        byte[] body = read("https://" + host + "/miniprofile/" + accountId + "/json", wait);
                                        if (body == null || body.Length > 262144) continue;
                                        var json = new JavaScriptSerializer { MaxJsonLength = 262144, RecursionLimit = 16 }.DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object>;
                                        object value;
                                        string name = json != null && json.TryGetValue("persona_name", out value) ? value as string : null;
                                        string image = json != null && json.TryGetValue("avatar_url", out value) ? PublicSteamAvatars.AvatarUrl(value) : null;
                                        // Control characters are dropped and the name is cut to
                                        // 128 characters, the limit LoadDisk checks.
                                        if (!string.IsNullOrEmpty(name)) name = new string(name.Where(c => !char.IsControl(c)).Take(128).ToArray());
                                        if (PlaceholderName(name, id)) name = "";
                                        // An avatar whose file name has this fixed prefix is kept
                                        // only in publicAvatar. It doesn't count as an avatar, so
                                        // the next host is still tried.
                                        if (image != null && Path.GetFileName(new Uri(image).AbsolutePath).StartsWith("fef49e7fa7e1997310d705b2a6158ff8dc1cdfeb", StringComparison.OrdinalIgnoreCase)) { publicAvatar = image; image = null; }
                                        if (image != null) avatar = image;
                                        // Partial data is kept across hosts, and a later host's
                                        // values overwrite an earlier one's.
                                        if (!string.IsNullOrWhiteSpace(name)) profileName = name;
                                        if (string.IsNullOrWhiteSpace(name) || image == null) continue;
                                        result = new PublicSteamProfile { SteamId = id, Name = name ?? "", Avatar = image ?? "",
                                            Expires = DateTime.UtcNow.AddHours(6).Ticks, Used = DateTime.UtcNow.Ticks };
                                        break;
                                    }
                                    catch (System.Exception ex)
                                    {
                                        // A cancelled token surfaces as cancellation. Expected
                                        // failures move on to the next host, and any other
                                        // exception faults the shared task.
                                        wait.ThrowIfCancellationRequested();
                                        if (!PublicSteamAvatars.ExpectedFailure(ex)) throw;
                                    }
                                }
                                // Without a complete result, the best partial name and avatar are
                                // cached for only two minutes, preferring a real avatar over the
                                // fallback, so the id is retried soon.
                                if (result == null)
                                    result = new PublicSteamProfile { SteamId = id, Name = profileName,
                                        Avatar = avatar.Length > 0 ? avatar : publicAvatar,
                                        Expires = DateTime.UtcNow.AddMinutes(2).Ticks, Used = DateTime.UtcNow.Ticks };
                                lock (gate) { cache[id] = result; Trim(); dirty = true; }
                                // Moves the next maintenance pass to two seconds from now so the
                                // entry is saved soon, then resumes the one-minute period.
                                if (maintenance != null) maintenance.Change(TimeSpan.FromSeconds(2), TimeSpan.FromMinutes(1));
                            }
                            finally { slots.Release(); }
                            done.TrySetResult(result);
                        }
                        catch (OperationCanceledException) { done.TrySetCanceled(); }
                        catch (Exception ex) { done.TrySetException(ex); }
                        finally { lock (gate) pending.Remove(id); }
                    });
                }
            }
            return Observe(running, token);
        }

        /// <summary>
        /// Lets a caller stop waiting on its own token without cancelling the shared task, which
        /// keeps running for others. If the task finishes first, its result or exception is
        /// returned.
        /// </summary>
        private static async Task<PublicSteamProfile> Observe(Task<PublicSteamProfile> task, CancellationToken token)
        {
            var cancelled = new TaskCompletionSource<bool>();
            using (token.Register(delegate { cancelled.TrySetResult(true); })) {
                var first = await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false);
                if (first != task) token.ThrowIfCancellationRequested();
                return await task.ConfigureAwait(false);
            }
        }

        /// <summary>Caller must own gate.</summary>
        private void Trim()
        {
            // Removes expired entries, then everything past Limit when ordered by Used, newest
            // first; 600 live entries would lose the 88 least recently used.
            foreach (string key in (from p in cache where p.Value.Expires <= DateTime.UtcNow.Ticks select p.Key).ToArray())
                cache.Remove(key);
            foreach (string key in (from p in cache.OrderByDescending(p => p.Value.Used).Skip(Limit) select p.Key).ToArray())
                cache.Remove(key);
        }

        /// <summary>
        /// Holds gate for the whole read. Only if profiles.json is missing, over 1 MiB, over Limit
        /// entries or fails with an expected error is the backup profiles.previous.json read.
        /// </summary>
        private void LoadDisk()
        {
            lock (gate)
            {
                if (loaded) return;
                loaded = true;
                if (directory == null) return;
                foreach (string name in new[] { "profiles.json", "profiles.previous.json" })
                {
                    try
                    {
                        string path = Path.Combine(directory, name);
                        if (!File.Exists(path) || new FileInfo(path).Length > 1048576) continue;
                        var list = new JavaScriptSerializer { MaxJsonLength = 1048576 }.Deserialize<PublicSteamProfile[]>(File.ReadAllText(path));
                        if (list == null || list.Length > Limit) continue;
                        // An entry needs a valid id, an expiry in the future but at most six hours
                        // away, a non-placeholder name of at most 128 characters, and an empty or
                        // valid avatar URL.
                        foreach (var profile in list)
                            if (profile != null && PublicSteamAvatars.ValidSteamId(profile.SteamId) != null
                                && profile.Expires > DateTime.UtcNow.Ticks && profile.Expires <= DateTime.UtcNow.AddHours(6).Ticks
                                && profile.Name != null && profile.Name.Length <= 128 && !PlaceholderName(profile.Name, profile.SteamId)
                                && (profile.Avatar == "" || PublicSteamAvatars.AvatarUrl(profile.Avatar) != null))
                                cache[profile.SteamId] = profile;
                        // Once one file is read, the backup is skipped even if every entry was
                        // rejected.
                        break;
                    }
                    catch (Exception ex) { if (!PublicSteamAvatars.ExpectedFailure(ex)) throw; }
                }
            }
        }

        /// <summary>
        /// Names each file by the 64-character lowercase hex SHA-256 of id, a bar and url, which is
        /// the pattern Maintain matches when pruning.
        /// </summary>
        private string AvatarFile(string id, string url)
        {
            if (directory == null) return null;
            using (var sha = SHA256.Create())
                return Path.Combine(directory, "avatar-" + BitConverter.ToString(
                    sha.ComputeHash(Encoding.UTF8.GetBytes(id + "|" + url))).Replace("-", "").ToLowerInvariant() + ".bin");
        }

        internal byte[] ReadAvatar(string id, string url)
        {
            string path = AvatarFile(id, url);
            if (path == null) return null;
            try
            {
                var info = new FileInfo(path);
                // Files over 2 MiB or last written over seven days ago count as missing.
                return info.Exists && info.Length <= 2097152 && info.LastWriteTimeUtc > DateTime.UtcNow.AddDays(-7) ? File.ReadAllBytes(path) : null;
            }
            catch (Exception ex) { if (!PublicSteamAvatars.ExpectedFailure(ex)) throw; return null; }
        }
        internal void SaveAvatar(string id, string url, byte[] bytes)
        {
            string path = AvatarFile(id, url);
            if (path == null || bytes == null || bytes.Length > 2097152) return;
            try { Directory.CreateDirectory(directory); File.WriteAllBytes(path, bytes); }
            catch (Exception ex) { if (!PublicSteamAvatars.ExpectedFailure(ex)) throw; }
        }

        internal void Maintain(object state)
        {
            if (directory == null || Interlocked.Exchange(ref maintaining, 1) != 0) return;
            try
            {
                PublicSteamProfile[] snapshot = null;
                lock (gate)
                {
                    // A pass before the first disk load never saves, so it can't overwrite the
                    // saved file with an empty cache.
                    if (!loaded) return;
                    int before = cache.Count;
                    Trim();
                    if (before != cache.Count) dirty = true;
                    // Entries with neither a name nor an avatar are left out of the snapshot.
                    // dirty is cleared here and set again by the catch if writing fails.
                    if (dirty) { snapshot = cache.Values.Where(p => p.Name.Length > 0 || p.Avatar.Length > 0).ToArray(); dirty = false; }
                }
                if (snapshot != null)
                {
                    Directory.CreateDirectory(directory);
                    string path = Path.Combine(directory, "profiles.json"), next = path + ".new";
                    // Writes a .new file first; File.Replace then swaps it in and keeps the old
                    // file as the profiles.previous.json that LoadDisk falls back to.
                    File.WriteAllText(next, new JavaScriptSerializer { MaxJsonLength = 1048576 }.Serialize(snapshot), new UTF8Encoding(false));
                    if (File.Exists(path)) File.Replace(next, path, Path.Combine(directory, "profiles.previous.json"));
                    else File.Move(next, path);
                }
                if (Directory.Exists(directory))
                {
                    long total = 0; int count = 0;
                    // Walks avatar files newest first, summing sizes and counts. A file is deleted
                    // if it is older than seven days, or once the total passes 16 MiB or the count
                    // passes Limit: with three 8 MiB files, the third brings the total to 24 MiB
                    // and goes.
                    foreach (var info in new DirectoryInfo(directory).GetFiles("avatar-*.bin").Where(f => Regex.IsMatch(f.Name, @"\Aavatar-[a-f0-9]{64}\.bin\z")).OrderByDescending(f => f.LastWriteTimeUtc))
                    {
                        total += info.Length; count++;
                        if (info.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-7) || total > 16777216 || count > Limit)
                        { try { info.Delete(); } catch (IOException) { } }
                    }
                }
            }
            catch (Exception ex) { if (!PublicSteamAvatars.ExpectedFailure(ex)) Log.Error("public_profile", "cache_maintenance_failed", "Public cache maintenance failed.", ex); lock (gate) dirty = true; }
            finally { Interlocked.Exchange(ref maintaining, 0); }
        }
    }
}

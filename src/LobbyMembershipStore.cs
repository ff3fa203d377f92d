/*
 * Looks up a player's lobby membership through the supplied read delegate, merges concurrent
 * requests for one id into a single lookup, and caches each result until its RefreshUtc passes.
 * LoadAsync checks the cache first, then lookups already in flight. Otherwise it starts a
 * background read, with at most four reads running at once, stores the result through Remember and
 * gives it to every waiting caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SelreRa
{
    internal sealed class LobbyMembershipStore
    {
        private readonly Func<string, Task<IDictionary<string, object>>> read;
        private readonly CancellationToken cancellation;
        private readonly object gate = new object();
        private readonly Dictionary<string, LobbyMembership> cache =
            new Dictionary<string, LobbyMembership>(StringComparer.Ordinal);
        private readonly Dictionary<string, Task<LobbyMembership>> pending =
            new Dictionary<string, Task<LobbyMembership>>(StringComparer.Ordinal);
        private readonly SemaphoreSlim slots = new SemaphoreSlim(4, 4);
        internal LobbyMembershipStore(Func<string, Task<IDictionary<string, object>>> read,
            CancellationToken cancellation)
        {
            this.read = read;
            this.cancellation = cancellation;
        }

        internal Task<LobbyMembership> LoadAsync(string steamId)
        {
            cancellation.ThrowIfCancellationRequested();
            lock (gate)
            {
                LobbyMembership value;
                // Expired entries are not removed here; they stay until overwritten or evicted by
                // Remember.
                if (cache.TryGetValue(steamId, out value) &&
                    value.RefreshUtc > DateTime.UtcNow) return Task.FromResult(value);
                Task<LobbyMembership> existing;
                // A second caller for an id that is already being read gets the same task, so read
                // runs only once per id at a time.
                if (pending.TryGetValue(steamId, out existing)) return existing;
                var done = new TaskCompletionSource<LobbyMembership>();
                pending.Add(steamId, done.Task);
                Task.Run(async delegate
                {
                    try
                    {
                        // If cancellation fires while waiting, no slot was taken and the Release
                        // below is not reached.
                        await slots.WaitAsync(cancellation).ConfigureAwait(false);
                        LobbyMembership result;
                        try
                        {
                            result = LobbyMembership.Parse(
                                await read(steamId).ConfigureAwait(false),
                                steamId, DateTime.UtcNow);
                        }
                        finally { slots.Release(); }
                        // A result that arrives after cancellation is dropped and not cached.
                        cancellation.ThrowIfCancellationRequested();
                        Remember(steamId, result);
                        done.TrySetResult(result);
                    }
                    catch (OperationCanceledException) { done.TrySetCanceled(); }
                    catch (Exception ex)
                    {
                        // Any other failure is logged by exception type only and answered with an
                        // empty entry that stays fresh for 30 seconds, so callers get a result
                        // instead of an exception.
                        Log.Info("lobby", "membership_unavailable", ex.GetType().Name);
                        var result = new LobbyMembership { RefreshUtc = DateTime.UtcNow.AddSeconds(30) };
                        Remember(steamId, result);
                        done.TrySetResult(result);
                    }
                    finally
                    {
                        // Runs on every path, so the id can be looked up again after cancellation
                        // or once its cached entry expires.
                        lock (gate) pending.Remove(steamId);
                    }
                });
                return done.Task;
            }
        }

        private void Remember(string steamId, LobbyMembership value)
        {
            lock (gate)
            {
                cache[steamId] = value;
                // Keeps the 256 entries with the latest RefreshUtc; with 257 entries, the one
                // expiring soonest is dropped, even if it was just added.
                foreach (var key in cache.OrderByDescending(p => p.Value.RefreshUtc)
                    .Skip(256).Select(p => p.Key).ToArray()) cache.Remove(key);
            }
        }
    }
}

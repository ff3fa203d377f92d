/*
 * Fetches and verifies the update manifest and keeps what the last checks learned in
 * manifest-cache.json under the deployment's data directory: the last accepted envelope and its
 * sequence, when the server last confirmed it, and how long the server asked to be left alone. A
 * manifest whose sequence is lower than the one already accepted is refused, so a replayed older
 * manifest cannot bring back a withdrawn release.
 */
using System;
using System.IO;
using System.Threading;

namespace SelreRa
{
    public sealed class UpdateCheckCache
    {
        public string EnvelopeBase64;
        public int Sequence;
        public DateTime LastOnlineUtc, RetryNotBeforeUtc;
    }
    /// <summary>
    /// Online is true only for a manifest that verified and was accepted; otherwise Error holds the
    /// code and Manifest is null.
    /// </summary>
    public sealed class ManifestCheck
    {
        public bool Online;
        public UpdateManifest Manifest;
        public string Error;
    }
    public sealed class UpdateChecker
    {
        readonly UpdateDeployment deployment; readonly IUpdateTransport transport; readonly string path;
        public Func<DateTime> UtcNow = delegate { return DateTime.UtcNow; };
        public UpdateCheckCache Cache { get; private set; }
        /// <summary>A missing or unreadable cache file starts an empty cache.</summary>
        public UpdateChecker(UpdateDeployment config, IUpdateTransport transport)
        {
            deployment = config; this.transport = transport; path = Path.Combine(config.DataDirectory, "manifest-cache.json");
            try { Cache = File.Exists(path) ? UpdateFiles.ReadJson<UpdateCheckCache>(path) : null; }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is IOException) { Log.Write("Self-update cache: " + e.Message); }
            if (Cache == null) Cache = new UpdateCheckCache();
        }
        /// <summary>
        /// The cached envelope verified again without the freshness check, or null when there is
        /// none or it no longer verifies.
        /// </summary>
        public UpdateManifest Cached()
        {
            if (Cache.EnvelopeBase64 == null) return null;
            try { return UpdateManifestVerifier.Verify(Convert.FromBase64String(Cache.EnvelopeBase64), deployment, UtcNow(), false); }
            catch (SelfUpdateError) { return null; }
        }
        /// <summary>
        /// Before RetryNotBeforeUtc no request is sent (RATE_LIMITED). A 429 or 503 reply sets
        /// RetryNotBeforeUtc from Retry-After, at least a minute; no reply or another status is
        /// CHECK_NETWORK; a refused manifest gives the verifier's code, or MANIFEST_ROLLBACK for an
        /// older sequence. Manual and background checks take the same path.
        /// </summary>
        public ManifestCheck Check(bool manual, CancellationToken token)
        {
            DateTime now = UtcNow();
            if (now < Cache.RetryNotBeforeUtc) return new ManifestCheck { Error = "RATE_LIMITED" };
            UpdateResponse response;
            try { response = transport.Send(new UpdateRequest { Address = deployment.ManifestUri, MaximumBytes = 262144 }, token); }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { token.ThrowIfCancellationRequested(); return new ManifestCheck { Error = "CHECK_NETWORK" }; }
            if (response.Status == 429 || response.Status == 503) { Cache.RetryNotBeforeUtc = now.AddSeconds(Math.Max(60, response.RetryAfterSeconds)); Save(); return new ManifestCheck { Error = "RATE_LIMITED" }; }
            if (response.Status != 200 && response.Status != 206) return new ManifestCheck { Error = "CHECK_NETWORK" };
            UpdateManifest manifest;
            try { manifest = UpdateManifestVerifier.Verify(response.Body, deployment, now, true); }
            catch (SelfUpdateError e) { return new ManifestCheck { Error = e.Code }; }
            if (manifest.Sequence < Cache.Sequence) return new ManifestCheck { Error = "MANIFEST_ROLLBACK" };
            Cache.EnvelopeBase64 = Convert.ToBase64String(response.Body); Cache.Sequence = manifest.Sequence; Cache.LastOnlineUtc = now; Save();
            return new ManifestCheck { Online = true, Manifest = manifest };
        }
        void Save() { Directory.CreateDirectory(deployment.DataDirectory); UpdateFiles.AtomicJson(path, Cache); }
    }
}

/*
 * Downloads a release artifact into the deployment's downloads folder in ranged chunks, so a paused
 * or broken download resumes from the bytes already on disk. The file is named by the release hash
 * and kept as <hash>.part until every byte has arrived.
 */
using System;
using System.IO;
using System.Threading;

namespace SelreRa
{
    public sealed class UpdateDownloadProgress { public long Received, Total; }
    public sealed class UpdateDownloader
    {
        const int Chunk = 1048576;
        readonly UpdateDeployment deployment; readonly IUpdateTransport transport;
        public UpdateDownloader(UpdateDeployment config, IUpdateTransport transport) { deployment = config; this.transport = transport; }
        /// <summary>
        /// Tries the release URLs in order; a 404 or 410 moves to the next, and when none has the
        /// file it is MIRROR_MISSING. 429 is RATE_LIMITED, no reply or another status
        /// DOWNLOAD_NETWORK, and a stated length other than the release size SIZE_MISMATCH. A
        /// server that ignores the range (200 for an offset) restarts the file. The caller
        /// validates the returned file.
        /// </summary>
        public string Download(UpdateManifest manifest, IProgress<UpdateDownloadProgress> progress, CancellationToken token)
        {
            UpdateRelease release = manifest.Latest; string folder = Path.Combine(deployment.DataDirectory, "downloads");
            Directory.CreateDirectory(folder);
            string done = Path.Combine(folder, release.Hash + ".exe"), part = Path.Combine(folder, release.Hash + ".part");
            UpdateFiles.NoReparse(done); UpdateFiles.NoReparse(part);
            // A finished file that no longer validates is fetched again.
            if (File.Exists(done)) { try { UpdateFiles.ValidateArtifact(done, release); return done; } catch (SelfUpdateError) { File.Delete(done); } }
            foreach (string url in release.Urls)
            {
                Uri address = deployment.DownloadUri(url);
                using (var file = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                {
                    if (file.Length > release.Size) file.SetLength(0);
                    file.Seek(0, SeekOrigin.End); bool missing = false;
                    while (file.Length < release.Size)
                    {
                        UpdateResponse response;
                        try { response = transport.Send(new UpdateRequest { Address = address, Offset = file.Length, MaximumBytes = Chunk }, token); }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception e) { token.ThrowIfCancellationRequested(); throw new SelfUpdateError("DOWNLOAD_NETWORK", e.Message); }
                        if (response.Status == 404 || response.Status == 410) { missing = true; break; }
                        if (response.Status == 429) throw new SelfUpdateError("RATE_LIMITED", "Update server asked to retry later.");
                        if (response.Status != 200 && response.Status != 206) throw new SelfUpdateError("DOWNLOAD_NETWORK", "Update server answered " + response.Status + ".");
                        if (response.Length >= 0 && response.Length != release.Size) throw new SelfUpdateError("SIZE_MISMATCH", "Update file size differs from the manifest.");
                        if (response.Status == 200 && file.Length > 0) file.SetLength(0);
                        if (response.Body.Length == 0 || file.Length + response.Body.Length > release.Size) throw new SelfUpdateError("SIZE_MISMATCH", "Update file size differs from the manifest.");
                        file.Write(response.Body, 0, response.Body.Length); file.Flush();
                        if (progress != null) progress.Report(new UpdateDownloadProgress { Received = file.Length, Total = release.Size });
                    }
                    if (missing) continue;
                }
                File.Move(part, done); return done;
            }
            throw new SelfUpdateError("MIRROR_MISSING", "No mirror offers the release.");
        }
    }
}

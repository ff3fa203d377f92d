/*
 * Validates a map download staged under a tool folder, copies it into the game's item folder
 * through a sibling incoming folder, and writes a JSON receipt listing each staged file's name,
 * length, write time and SHA-256. Install runs ValidateStage, holds an exclusive lock file, lets
 * Recover settle any interrupted swap, copies and re-verifies the files, then renames the old
 * folder to a backup before moving the new one in. Matches, SteamReplaced and Fingerprint later
 * read that receipt back to judge whether the installed folder still agrees with it.
 * SteamCmdDownloadProgress separately tails a downloader log and turns its lines into a progress
 * message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
namespace SelreRa
{
    public static class WorkshopImport
    {
        /// <summary>
        /// Written into the installed folder; Files skips it when listing the payload, so the
        /// receipt is never counted as a map file.
        /// </summary>
        public const string ReceiptName = ".selrera-content.json";
        /// <summary>
        /// Limit on the summed payload size, 2^31 bytes; Files checks the running total against it
        /// after each file.
        /// </summary>
        const long MaxMap = 2147483648L;
        public static string DirectoryFor(Installation installation)
        {
            // Goes up two parents from DotaDirectory, then down into the item folder; e.g.
            // X:\lib\apps\common\game yields X:\lib\apps\workshop\content\570\3013669896.
            return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(installation.DotaDirectory)), "workshop", "content", "570", Game.WorkshopId);
        }
        /// <summary>
        /// Only top-level .vpk files are tested; a null, empty or missing directory counts as
        /// released, and any file another process still holds makes the open fail and returns
        /// false.
        /// </summary>
        public static bool FilesReleased(string directory)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return true;
            try
            {
                foreach (string file in Directory.GetFiles(directory, "*.vpk"))
                {
                    // Opening and closing at once is the whole test; nothing is read or written.
                    using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                }
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        /// <summary>
        /// Walks from the full path up to the root, throwing if any existing level is a reparse
        /// point; levels that do not exist yet are skipped, so a path still to be created passes.
        /// </summary>
        public static void NoLinks(string path)
        {
            var current = new DirectoryInfo(Path.GetFullPath(path));
            while (current != null)
            {
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("地图目录包含重定向，已停止更新。请选择正常的游戏库目录。");
                current = current.Parent;
            }
        }
        public static string Hash(string file)
        {
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Builds the proof list for a flat folder and throws IOException on any rule broken: no
        /// subfolders, 1 to 32 files besides the receipt, at least one .vpk, only .vpk files or
        /// publish_data.txt, each non-empty and not a reparse point. Case-insensitive sorting gives
        /// a stable order, so two listings of the same content can be compared pairwise.
        /// </summary>
        static WorkshopFileProof[] Files(string directory, CancellationToken token)
        {
            NoLinks(directory);
            if (Directory.GetDirectories(directory).Length != 0)
                throw new IOException("独立下载的地图文件结构无效，已停止安装。");
            var payload = Directory.GetFiles(directory).Where(p => Path.GetFileName(p) != ReceiptName).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
            if (payload.Length == 0 || payload.Length > 32 || !payload.Any(p => p.EndsWith(".vpk", StringComparison.OrdinalIgnoreCase)))
                throw new IOException("独立下载的地图文件结构无效，已停止安装。");
            var result = new List<WorkshopFileProof>();
            long total = 0;
            foreach (string file in payload)
            {
                token.ThrowIfCancellationRequested();
                var info = new FileInfo(file);
                // The assignment inside the condition keeps a running sum across files; checked
                // makes an overflowing sum throw OverflowException instead of wrapping.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length <= 0 || (total = checked(total + info.Length)) > MaxMap || (!info.Extension.Equals(".vpk", StringComparison.OrdinalIgnoreCase) && !info.Name.Equals("publish_data.txt", StringComparison.OrdinalIgnoreCase)))
                    throw new IOException("独立下载的地图文件结构无效，已停止安装。");
                if (info.Extension.Equals(".vpk", StringComparison.OrdinalIgnoreCase))
                using (var reader = new BinaryReader(File.OpenRead(file)))
                {
                    // The first two little-endian words must equal fixed values, the second being
                    // 2; a file under 12 bytes makes ReadUInt32 throw EndOfStreamException, itself
                    // an IOException.
                    if (reader.ReadUInt32() != 0x55AA1234 || reader.ReadUInt32() != 2) throw new IOException("地图文件校验失败，已停止安装。");
                    uint tree = reader.ReadUInt32();
                    // The bound is a long, so a 100-byte file accepts 1 to 72, while a 20-byte
                    // file gives a negative bound and always fails.
                    if (tree == 0 || tree > info.Length - 28) throw new IOException("地图文件校验失败，已停止安装。");
                }
                // Ticks is carried so Install can restore write times; comparisons elsewhere use
                // only name, length and hash.
                result.Add(new WorkshopFileProof { Name = info.Name, Length = info.Length, Ticks = info.LastWriteTimeUtc.Ticks, Sha256 = Hash(file) });
            }
            return result.ToArray();
        }
        /// <summary>
        /// Checks the staging tree before anything is copied: the state file must exist and be at
        /// most 8 MiB, its AppWorkshop block must have appid 570, list the item both as installed
        /// and in details with exactly the requested manifest, and show no pending work;
        /// StrictWorkshopVersion must also agree, and the payload must then pass Files.
        /// </summary>
        public static void ValidateStage(string tool, string manifest, CancellationToken token)
        {
            NoLinks(tool);
            string content = Path.Combine(tool, "steamapps", "workshop", "content", "570", Game.WorkshopId);
            // A throwaway Installation lets StrictWorkshopVersion locate the state file for the
            // staging folder rather than for the game.
            var workshop = new Installation { WorkshopDirectory = content, WorkshopPresent = true };
            string state = StrictWorkshopVersion.ManifestPath(workshop);
            // 8L << 20 is 8,388,608 bytes.
            if (!File.Exists(state) || new FileInfo(state).Length > 8L << 20) throw new IOException("独立下载未完成，已停止安装地图。");
            // Each Find is guarded, so a missing block leaves later lookups null instead of
            // throwing.
            KeyValues app = KeyValues.Parse(File.ReadAllText(state)).Find("AppWorkshop"), installed = app == null ? null : app.Find("WorkshopItemsInstalled"), details = app == null ? null : app.Find("WorkshopItemDetails");
            KeyValues mapInstalled = installed == null ? null : installed.Find(Game.WorkshopId), mapDetails = details == null ? null : details.Find(Game.WorkshopId);
            // NeedsUpdate and NeedsDownload pass only when absent or exactly "0".
            if (!StrictWorkshopVersion.ValidManifest(manifest) || app == null || app.Get("appid") != "570" || mapInstalled == null || mapInstalled.Get("manifest") != manifest || mapDetails == null || mapDetails.Get("manifest") != manifest || new[] { "NeedsUpdate", "NeedsDownload" }.Any(k => app.Get(k) != null && app.Get(k) != "0") || StrictWorkshopVersion.PendingDownload(workshop) || !StrictWorkshopVersion.Matches(workshop, manifest))
                throw new IOException("独立下载的地图版本不匹配或尚未完成，已停止安装。");
            // The result is discarded; the call is there so a malformed payload throws before
            // Install copies anything.
            Files(content, token);
        }
        /// <summary>
        /// Checks existence only; the receipt's contents are not read.
        /// </summary>
        public static bool HasReceipt(Installation installation)
        {
            return !string.IsNullOrEmpty(installation.WorkshopDirectory)
                && File.Exists(Path.Combine(installation.WorkshopDirectory, ReceiptName));
        }
        static string ReadReceipt(string path)
        {
            // Receipts over 16,384 bytes or stored as reparse points are rejected before any text
            // is read.
            if (new FileInfo(path).Length > 16384 || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("地图安装记录无效，请重新检查更新。");
            return File.ReadAllText(path);
        }
        /// <summary>
        /// True only when the receipt parses with the fixed app and item, has a SteamManifest, and
        /// the folder's currently reported manifest is valid yet differs from both SteamManifest
        /// and Manifest; any failure in the caught families gives false.
        /// </summary>
        public static bool SteamReplaced(Installation installation)
        {
            try
            {
                var proof = new JavaScriptSerializer().Deserialize<WorkshopImportProof>(ReadReceipt(Path.Combine(installation.WorkshopDirectory, ReceiptName)));
                string installed = StrictWorkshopVersion.InstalledManifest(installation);
                return proof != null && proof.App == "570" && proof.Item == Game.WorkshopId && proof.SteamManifest != null && StrictWorkshopVersion.ValidManifest(installed) && installed != proof.SteamManifest && installed != proof.Manifest;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
        }
        /// <summary>
        /// Confirms the installed folder is exactly what the receipt records for manifest,
        /// re-hashing every payload file, so its cost grows with map size; write times are ignored,
        /// and exceptions in the caught families give false.
        /// </summary>
        public static bool Matches(Installation installation, string manifest)
        {
            try
            {
                string directory = installation.WorkshopDirectory;
                string receipt = Path.Combine(directory, ReceiptName);
                NoLinks(directory);
                if (!File.Exists(receipt) || new FileInfo(receipt).Length > 16384) return false;
                var proof = new JavaScriptSerializer().Deserialize<WorkshopImportProof>(ReadReceipt(receipt));
                if (proof == null || proof.App != "570" || proof.Item != Game.WorkshopId || proof.Manifest != manifest || !StrictWorkshopVersion.ValidManifest(manifest) || proof.Files == null) return false;
                var expected = Files(directory, CancellationToken.None);
                // Zip pairs by position, which holds because both lists come from the same sorted
                // order; the count check is needed since Zip stops at the shorter list.
                return expected.Length == proof.Files.Length && expected.Zip(proof.Files, (a, b) => b != null && a.Name == b.Name && a.Length == b.Length && a.Sha256 == b.Sha256).All(v => v);
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
        }
        /// <summary>
        /// Digests the folder's full path, DotaDirectory, the raw receipt, a hash of the state file
        /// when present, and each top-level file's name, length and write time, so changing any of
        /// them changes the value; returns "" without a receipt. File contents are not hashed, and
        /// errors are not caught here.
        /// </summary>
        public static string Fingerprint(Installation installation)
        {
            string directory = installation.WorkshopDirectory;
            if (string.IsNullOrEmpty(directory) || !HasReceipt(installation)) return "";
            NoLinks(directory);
            var text = new System.Text.StringBuilder(Path.GetFullPath(directory) + "|" + installation.DotaDirectory + "|" + ReadReceipt(Path.Combine(directory, ReceiptName)));
            string state = StrictWorkshopVersion.ManifestPath(installation);
            if (File.Exists(state))
            {
                if (new FileInfo(state).Length > 8L << 20) throw new IOException("地图安装记录无效，请重新检查更新。");
                text.Append('|').Append(Hash(state));
            }
            // Every file, the receipt included, is listed in sorted order so the digest input is
            // stable.
            foreach (string file in Directory.GetFiles(directory).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                var info = new FileInfo(file);
                text.Append('|').Append(info.Name).Append(':').Append(info.Length).Append(':').Append(info.LastWriteTimeUtc.Ticks);
            }
            return WorkshopNotes.Digest(text.ToString());
        }
        /// <summary>
        /// Steps must run in this order: validate, lock, recover, copy, re-verify, write receipt,
        /// swap. The check callback runs between blocks and before the final move, so a caller can
        /// abort by throwing, much as cancelling the token does.
        /// </summary>
        public static void Install(string tool, Installation installation, string manifest, CancellationToken token, Action check)
        {
            ValidateStage(tool, manifest, token);
            string source = Path.Combine(tool, "steamapps", "workshop", "content", "570", Game.WorkshopId);
            // Keeping incoming and backup beside target puts all three on one volume, which
            // Directory.Move requires.
            string target = DirectoryFor(installation), incoming = target + ".selrera-incoming", backup = target + ".selrera-backup";
            NoLinks(target);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // FileShare.None makes a second Install on the same target fail to open the lock until
            // this one finishes; the file stays on disk afterwards.
            using (var ownershipLock = new FileStream(target + ".selrera-lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                // Runs under the lock so leftovers from an interrupted run are settled first;
                // otherwise CreateNew below would fail on stale files.
                Recover(target);
                Directory.CreateDirectory(incoming);
                try
                {
                    var expected = Files(source, token);
                    foreach (WorkshopFileProof proof in expected)
                    {
                        token.ThrowIfCancellationRequested(); check();
                        string destination = Path.Combine(incoming, proof.Name);
                        using (var input = new FileStream(Path.Combine(source, proof.Name), FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            var buffer = new byte[1 << 20]; int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) != 0) { token.ThrowIfCancellationRequested(); check(); output.Write(buffer, 0, read); }
                            output.Flush(true);
                        }
                        // Restores the source's write time so the copy matches the recorded Ticks.
                        File.SetLastWriteTimeUtc(destination, new DateTime(proof.Ticks, DateTimeKind.Utc));
                    }
                    // Re-reads and hashes the copies so a damaged copy is caught before the swap.
                    var staged = Files(incoming, token);
                    if (staged.Length != expected.Length || !staged.Zip(expected, (a, b) => a.Name == b.Name && a.Length == b.Length && a.Sha256 == b.Sha256).All(v => v)) throw new IOException("地图文件校验失败，已停止安装。");
                    // Records the manifest reported for the current target before it is replaced;
                    // SteamReplaced compares against it later.
                    string steam = StrictWorkshopVersion.InstalledManifest(new Installation { WorkshopDirectory = target });
                    byte[] receipt = System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new WorkshopImportProof { App = "570", Item = Game.WorkshopId, Manifest = manifest, SteamManifest = steam, Files = staged }));
                    using (var output = new FileStream(Path.Combine(incoming, ReceiptName), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(receipt, 0, receipt.Length); output.Flush(true); }
                    token.ThrowIfCancellationRequested(); check();
                    bool had = Directory.Exists(target);
                    // The old folder is renamed rather than deleted so it can be put back if the
                    // next move fails.
                    if (had) Directory.Move(target, backup);
                    try { check(); Directory.Move(incoming, target); }
                    catch { if (had && !Directory.Exists(target)) Directory.Move(backup, target); throw; }
                    if (Directory.Exists(backup)) DeleteOwned(backup);
                }
                finally { if (Directory.Exists(incoming)) DeleteOwned(incoming); }
            }
        }
        /// <summary>
        /// With target gone and a backup present, the backup is restored; with target present, a
        /// leftover backup is discarded in its favour, and any incoming folder is always removed.
        /// </summary>
        public static void Recover(string target)
        {
            string incoming = target + ".selrera-incoming", backup = target + ".selrera-backup";
            NoLinks(target); NoLinks(incoming); NoLinks(backup);
            if (!Directory.Exists(target) && Directory.Exists(backup)) Directory.Move(backup, target);
            if (Directory.Exists(incoming)) DeleteOwned(incoming);
            if (Directory.Exists(backup)) DeleteOwned(backup);
        }
        /// <summary>
        /// Deletes depth-first and throws on any reparse-point entry, so a link inside the folder
        /// is never followed or removed.
        /// </summary>
        public static void DeleteOwned(string directory)
        {
            NoLinks(directory);
            foreach (string entry in Directory.GetFileSystemEntries(directory))
            {
                if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) throw new IOException("Refusing to remove a redirected cache entry.");
                if (Directory.Exists(entry)) DeleteOwned(entry); else File.Delete(entry);
            }
            Directory.Delete(directory);
        }
    }
    /// <summary>
    /// Tails a growing log from a byte offset, holding a partial last line between reads, and keeps
    /// bytes, total and a recent rate for Current to format.
    /// </summary>
    public sealed class SteamCmdDownloadProgress
    {
        /// <summary>
        /// Starts at initialLength so log content written before this object existed is skipped.
        /// </summary>
        long offset;
        ulong bytes, total;
        double rateAt;
        bool downloading;
        string pending = "";
        /// <summary>
        /// Rate in MiB/s; -1 means none seen yet or the download has stopped.
        /// </summary>
        double rate = -1;
        public SteamCmdDownloadProgress(long initialLength) { offset = initialLength; }
        public void Observe(string line, double seconds)
        {
            if (line.Contains("AppID 570"))
            {
                var itemSize = System.Text.RegularExpressions.Regex.Match(line, @"\bdownload (\d+)/(\d+)");
                ulong writtenBytes, knownTotal;
                // A count pair is accepted only with a positive total not below the written count;
                // e.g. download 52428800/104857600 sets 50 of 100 MiB.
                if (itemSize.Success && ulong.TryParse(itemSize.Groups[1].Value, out writtenBytes) && ulong.TryParse(itemSize.Groups[2].Value, out knownTotal) && knownTotal > 0 && writtenBytes <= knownTotal) { bytes = writtenBytes; total = knownTotal; }
                if (line.Contains("Workshop update changed"))
                {
                    // A state-change line keeps downloading on only if it mentions Downloading;
                    // otherwise the stale rate is cleared.
                    downloading = line.Contains("Downloading");
                    if (!downloading) rate = -1;
                }
            }
            var matched = System.Text.RegularExpressions.Regex.Match(line, @"Current download rate: ([0-9]+(?:\.[0-9]+)?) Mbps");
            double parsed;
            // Rate lines count only while downloading; Mbps becomes MiB/s through ×10^6, ÷8,
            // ÷2^20, so 80 Mbps gives about 9.54, and rateAt records when it was seen.
            if (downloading && matched.Success && double.TryParse(matched.Groups[1].Value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out parsed) && !double.IsInfinity(parsed)) { rate = parsed * 1000000.0 / 8.0 / 1048576.0; rateAt = seconds; }
        }
        /// <summary>
        /// Opens with sharing wide enough for the writer to keep appending or deleting the log, and
        /// returns Current even when the file cannot be read.
        /// </summary>
        public OperationProgress Read(string path, double seconds)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // A log shorter than the consumed offset was truncated or replaced, so all
                    // parsed state restarts.
                    if (stream.Length < offset) { offset = 0; pending = ""; total = bytes = 0; rate = -1; downloading = false; }
                    // Logs over 1 MiB are no longer read, leaving the numbers as they were. The
                    // last split piece stays in pending, so a line cut mid-write is finished on
                    // the next call.
                    if (stream.Length <= 1048576) { stream.Position = offset; using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8)) { string text = pending + reader.ReadToEnd(); offset = stream.Position; var lines = text.Split('\n'); pending = lines[lines.Length - 1]; for (int i = 0; i < lines.Length - 1; i++) Observe(lines[i], seconds); } }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return Current(seconds);
        }
        public OperationProgress Current(double seconds)
        {
            // Shows only the total until a partial count is known.
            string size = total == 0 ? L.T("等待下载量…") : L.F("总计 {0} MB", new object[] { (total / 1048576.0).ToString("F1", L.Culture) });
            int percent = -1;
            if (bytes > 0 && bytes < total)
            {
                size = (bytes / 1048576.0).ToString("F1", L.Culture) + " / " + (total / 1048576.0).ToString("F1", L.Culture) + " MB";
                // Capped at 99; e.g. 50 of 100 MiB gives 50, and once bytes reaches total percent
                // stays -1.
                percent = (int)Math.Min(99, (double)bytes / total * 100.0);
            }
            // A rate older than 90 seconds is shown as waiting again.
            string speed = rate < 0 || seconds - rateAt > 90 ? L.T("等待速率…") : L.F("最近速率 {0} MB/s", new object[] { rate.ToString("F2", L.Culture) });
            return new OperationProgress("download", percent, L.F("独立下载 · {0} · {1} · {2} 秒", new object[] { size, speed, (int)seconds }));
        }
    }
}

/*
 * Moves a running launcher executable to a newer verified release through a transaction record
 * kept under the data directory. Prepare runs in the launcher being replaced. It stages the
 * download and a hash-checked copy of its own image, saves the plan, and starts that copy as a
 * helper, returning once the helper writes a matching ready receipt. RunHelper holds a per-user
 * mutex while it waits for the launcher to exit. It then swaps the staged file in with
 * File.Replace, starts it and waits for the healthy receipt that Healthy writes, rolling back
 * otherwise. Startup, StartRecovery and the queued cleanup read the same plan.json records and
 * phases to resume, skip or delete transactions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;

namespace SelreRa
{
    // The helper runs from a hash-verified copy so updating never overwrites
    // the image that owns its own recovery.
    public sealed class SelfUpdateInstaller
    {
        private readonly UpdateDeployment deployment;
        /// <summary>
        /// Set to 1 by the first QueueMaintenance call and never reset, so each instance schedules
        /// at most one cleanup pass.
        /// </summary>
        private int maintenanceQueued;
        /// <summary>
        /// Milliseconds the helper polls for a healthy receipt from the restarted launcher before
        /// rolling back.
        /// </summary>
        public int HealthTimeoutMilliseconds = 30000;
        /// <summary>
        /// Milliseconds Rollback waits for the new launcher to exit after asking it to close; on
        /// timeout the plan is left as RecoveryRequired and no files are moved.
        /// </summary>
        public int CloseTimeoutMilliseconds = 10000;
        /// <summary>
        /// Milliseconds the helper waits for the original launcher to exit before marking the
        /// transaction Aborted.
        /// </summary>
        public int ParentTimeoutMilliseconds = 30000;
        public SelfUpdateInstaller(UpdateDeployment config) { deployment = config; }
        /// <summary>
        /// Named per user SID in the Global namespace, so launchers and helpers of the same user in
        /// any session share one lock while other users get their own.
        /// </summary>
        public static string MutexName { get { return "Global\\SelreRaLauncherSelfUpdate_" + CurrentUser; } }
        /// <summary>
        /// The current user's SID; Mono has no Windows account identity, so off Windows the user
        /// name stands for it.
        /// </summary>
        private static string CurrentUser { get { return Environment.OSVersion.Platform == PlatformID.Win32NT ? WindowsIdentity.GetCurrent().User.Value : Environment.UserName; } }
        /// <summary>
        /// Opens or creates the transaction mutex with an access list that drops inherited entries
        /// and grants full control only to the current user and LocalSystem. Callers take it with
        /// WaitOne and must release it themselves.
        /// </summary>
        private static Mutex TransactionMutex()
        {
            MutexSecurity ACL = new MutexSecurity();
            ACL.SetAccessRuleProtection(true, false);
            // Mono has no Windows account identity, so off Windows the mutex gets no rules.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
            ACL.AddAccessRule(new MutexAccessRule(WindowsIdentity.GetCurrent().User, MutexRights.FullControl, AccessControlType.Allow));
            ACL.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), MutexRights.FullControl, AccessControlType.Allow));
            }
            bool created; return new Mutex(false, MutexName, out created, ACL);
        }

        /// <summary>
        /// Only 32 lowercase hex digits pass, the form Guid.ToString("N") produces, so an id cannot
        /// carry separators or dots that would lead Path.Combine outside the transactions folder.
        /// </summary>
        private string DirectoryFor(string id)
        {
            if (id == null || !Regex.IsMatch(id, "^[0-9a-f]{32}$")) throw new SelfUpdateError("MANIFEST_INVALID", "Invalid local transaction ID.");
            return Path.Combine(deployment.DataDirectory, "transactions", id);
        }
        private string Record(string id, string name) { return Path.Combine(DirectoryFor(id), name); }
        /// <summary>
        /// For a target inside C:\Games this gives C:\Games\.selrera-&lt;id&gt;, a sibling folder
        /// that keeps the staged and backup files beside the launcher.
        /// </summary>
        private static string InstallDirectory(string target, string id) { return Path.Combine(Path.GetDirectoryName(target), ".selrera-" + id); }
        /// <summary>
        /// Writes plan.json through UpdateFiles.AtomicJson; Change only edits the object in memory,
        /// so a phase change reaches disk only when Save follows it.
        /// </summary>
        private void Save(UpdateTransaction plan) { UpdateFiles.AtomicJson(Record(plan.Id, "plan.json"), plan); }
        /// <summary>
        /// Accepts plan.json only when it is bound to this id, the caller's 64-hex nonce, the
        /// current user and a positive parent pid, so a command line alone cannot drive a
        /// transaction. The target must already be a normalised .exe path and the helper must sit
        /// in the transaction folder. Stage and backup must follow one of two layouts: sibling
        /// .selrera-&lt;id&gt;.new.exe and .backup.exe files, or launcher.new and launcher.backup
        /// inside the .selrera-&lt;id&gt; folder that Prepare creates. Every path then goes through
        /// NoReparse.
        /// </summary>
        private UpdateTransaction Read(string id, string nonce)
        {
            UpdateTransaction plan = UpdateFiles.ReadJson<UpdateTransaction>(Record(id, "plan.json"));
            if (plan == null || plan.Id != id || plan.Nonce != nonce || nonce == null || !Regex.IsMatch(nonce, "^[0-9a-f]{64}$") || plan.User != CurrentUser || plan.ParentPid <= 0) throw new SelfUpdateError("MANIFEST_INVALID", "Unbound local transaction.");
            string target = Path.GetFullPath(plan.Target); string launcherDirectory = Path.GetDirectoryName(target);
            bool flatScope = String.Equals(plan.Stage, Path.Combine(launcherDirectory, ".selrera-" + id + ".new.exe"), StringComparison.OrdinalIgnoreCase) && String.Equals(plan.Backup, Path.Combine(launcherDirectory, ".selrera-" + id + ".backup.exe"), StringComparison.OrdinalIgnoreCase);
            bool protectedDirectoryScope = String.Equals(plan.Stage, Path.Combine(InstallDirectory(target, id), "launcher.new"), StringComparison.OrdinalIgnoreCase) && String.Equals(plan.Backup, Path.Combine(InstallDirectory(target, id), "launcher.backup"), StringComparison.OrdinalIgnoreCase);
            if (target != plan.Target || (!flatScope && !protectedDirectoryScope) || !String.Equals(plan.Helper, Record(id, "helper.exe"), StringComparison.OrdinalIgnoreCase) || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || plan.OldHash == null || !Regex.IsMatch(plan.OldHash, "^[0-9a-f]{64}$")) throw new SelfUpdateError("MANIFEST_INVALID", "Transaction path scope is invalid.");
            foreach (string file in new string[] { plan.Stage, plan.Backup, plan.Helper }) if (String.Equals(file, target, StringComparison.OrdinalIgnoreCase)) throw new SelfUpdateError("MANIFEST_INVALID", "Transaction files overlap the launcher destination.");
            foreach (string path in new string[] { plan.Target, plan.Stage, plan.Backup, plan.Helper, DirectoryFor(id) }) UpdateFiles.NoReparse(path);
            return plan;
        }
        /// <summary>
        /// Treats a pid as the recorded process only when it is alive, its creation time equals the
        /// stored FILETIME and its image path matches, so a reused pid is not mistaken for it; any
        /// failure to open or query counts as not live.
        /// </summary>
        private static bool Live(int pid, long started, string path)
        {
            try { using (VerifiedProcessHandle process = VerifiedProcessHandle.Open(pid, false)) return process.IsAlive && process.CreationTime == started && String.Equals(process.ImagePath, path, StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Reverifies the stored signed envelope instead of trusting plan fields, passing fresh
        /// through to the verifier. The release must exist, be newer than the recorded old version
        /// and be compatible with this OS and installed framework, otherwise INCOMPATIBLE is
        /// thrown.
        /// </summary>
        private UpdateManifest Manifest(UpdateTransaction plan, bool fresh = false)
        {
            UpdateManifest manifest = UpdateManifestVerifier.Verify(Convert.FromBase64String(plan.EnvelopeBase64), deployment, DateTime.UtcNow, fresh);
            if (manifest.Latest == null || manifest.Latest.Version <= UpdateManifestVerifier.VersionOf(plan.OldVersion, 4) || !UpdateEnvironment.Compatible(manifest.Latest, Environment.OSVersion.Version, UpdateEnvironment.InstalledFramework(), 1)) throw new SelfUpdateError("INCOMPATIBLE", "Transaction release cannot be installed.");
            return manifest;
        }
        private static void Change(UpdateTransaction plan, string phase) { plan.Phase = phase; Log.Write("Self-update transaction=" + plan.Id + " phase=" + phase); }

        /// <summary>
        /// Runs in the launcher that is about to be replaced and returns once a helper has taken
        /// over; that helper then waits up to ParentTimeoutMilliseconds for this process to exit
        /// before replacing anything.
        /// </summary>
        public PreparedUpdate Prepare(UpdateManifest manifest, string downloaded, string target, DateTime lastOnline)
        {
            // Example: a last online check twelve minutes ago exceeds the ten-minute window and
            // fails with CHECK_NETWORK before any file is touched.
            if (DateTime.UtcNow - lastOnline > TimeSpan.FromMinutes(10)) throw new SelfUpdateError("CHECK_NETWORK", "Release must be reconfirmed online before switching.");
            // Verifying the envelope again as fresh keeps a release withdrawn since the check from
            // being installed.
            manifest = UpdateManifestVerifier.Verify(manifest.Envelope, deployment, DateTime.UtcNow, true);
            if (manifest.Latest == null) throw new SelfUpdateError("MANIFEST_INVALID", "Release was withdrawn.");
            UpdateFiles.ValidateArtifact(downloaded, manifest.Latest); target = Path.GetFullPath(target); UpdateFiles.NoReparse(target);
            if (!target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || (File.GetAttributes(target) & FileAttributes.ReadOnly) != 0) throw new SelfUpdateError("TARGET_NOT_WRITABLE", "Launcher file is read-only.");
            // Only the running launcher image can update itself, because the helper later compares
            // its parent's image path with this target.
            string source = Assembly.GetExecutingAssembly().Location; if (!String.Equals(Path.GetFullPath(source), target, StringComparison.OrdinalIgnoreCase)) throw new SelfUpdateError("MANIFEST_INVALID", "Target must be this running launcher.");
            // The id is 32 hex digits and the nonce is two such strings, 64 digits, matching the
            // patterns that Read and DirectoryFor enforce. OldHash records the current image so
            // every later step can tell old content from new.
            UpdateTransaction plan = new UpdateTransaction(); plan.Id = Guid.NewGuid().ToString("N"); plan.Nonce = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"); plan.User = CurrentUser; plan.Target = target; plan.OldHash = UpdateFiles.Hash(target); plan.OldVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(); plan.EnvelopeBase64 = Convert.ToBase64String(manifest.Envelope); plan.Phase = "Preparing"; plan.OnlineUtc = lastOnline;
            // Pid plus start time lets the helper confirm this exact process as its parent even if
            // the pid is reused later.
            using (Process current = Process.GetCurrentProcess()) { plan.ParentPid = current.Id; plan.ParentStarted = current.StartTime.ToFileTimeUtc(); }
            plan.Stage = Path.Combine(InstallDirectory(target, plan.Id), "launcher.new"); plan.Backup = Path.Combine(InstallDirectory(target, plan.Id), "launcher.backup"); plan.Helper = Record(plan.Id, "helper.exe");
            var prepared = new PreparedUpdate { Plan = plan };
            // On any failure the plan is marked Aborted with a code: a SelfUpdateError keeps its
            // own, UnauthorizedAccessException becomes TARGET_NOT_WRITABLE and anything else
            // TARGET_LOCKED. The plan is saved only if its folder exists, which also lets an
            // already running helper see the abort. Cleanup is queued before the error is
            // rethrown.
            try
            {
                // Creates the private transaction folder first, then checks the release against
                // the stored envelope the same way every later step will.
                UpdateFiles.PrivateDirectory(DirectoryFor(plan.Id)); Manifest(plan, true);
                string installDirectory = InstallDirectory(target, plan.Id);
                // A folder for a brand-new Guid should not exist; finding one aborts rather than
                // mixing files from another transaction.
                if (Directory.Exists(installDirectory) || File.Exists(installDirectory)) throw new SelfUpdateError("TARGET_NOT_WRITABLE", "Update transaction directory already exists.");
                UpdateFiles.PrivateDirectory(installDirectory);
                File.SetAttributes(installDirectory, File.GetAttributes(installDirectory) | FileAttributes.Hidden);
                // Copies without overwrite and validates the copy itself, since the download could
                // change between the first check and the copy.
                File.Copy(downloaded, plan.Stage, false); UpdateFiles.PrivateFile(plan.Stage); UpdateFiles.ValidateArtifact(plan.Stage, manifest.Latest);
                // The helper is a copy of this running image, so its hash must equal OldHash;
                // RunHelper checks the same equality before acting.
                File.Copy(source, plan.Helper, false); if (UpdateFiles.Hash(plan.Helper) != plan.OldHash) throw new SelfUpdateError("HASH_MISMATCH", "Helper copy changed.");
                // The plan must be on disk before the helper starts, because the helper loads it
                // through Read with the id and nonce from its command line.
                Save(plan); prepared.Helper = Start(plan.Helper, "--apply-launcher-update", plan); WaitReady(plan, prepared.Helper); return prepared;
            }
            catch (Exception exception) { Change(plan, "Aborted"); plan.Error = exception is SelfUpdateError ? ((SelfUpdateError)exception).Code : exception is UnauthorizedAccessException ? "TARGET_NOT_WRITABLE" : "TARGET_LOCKED"; if (Directory.Exists(DirectoryFor(plan.Id))) Save(plan); QueueMaintenance(null); prepared.Dispose(); throw new SelfUpdateError(plan.Error, exception.Message); }
        }
        /// <summary>
        /// Passes mode, id and nonce as separate arguments, without a shell or window, running from
        /// the executable's own folder. Process.Start may return null, which callers check where it
        /// matters.
        /// </summary>
        private static Process Start(string executable, string mode, UpdateTransaction plan) { return Process.Start(new ProcessStartInfo(executable, mode + " " + plan.Id + " " + plan.Nonce) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(executable) }); }
        /// <summary>
        /// Polls every 50 ms for up to ten seconds. A receipt counts only when its id, nonce and
        /// pid match, its hash is OldHash because the helper runs the old image, and that pid is
        /// live at the helper path. An early helper exit fails at once.
        /// </summary>
        private void WaitReady(UpdateTransaction plan, Process helper)
        {
            Stopwatch watch = Stopwatch.StartNew(); while (watch.ElapsedMilliseconds < 10000)
            {
                if (helper.HasExited) throw new SelfUpdateError("RESTART_FAILED", "Update helper exited before handoff.");
                if (File.Exists(Record(plan.Id, "ready.json")))
                {
                    UpdateReceipt ready = UpdateFiles.ReadJson<UpdateReceipt>(Record(plan.Id, "ready.json"));
                    if (ready.Id == plan.Id && ready.Nonce == plan.Nonce && ready.Pid == helper.Id && ready.Hash == plan.OldHash && Live(ready.Pid, ready.Started, plan.Helper)) return;
                }
                Thread.Sleep(50);
            }
            throw new SelfUpdateError("RESTART_FAILED", "Update helper did not become ready.");
        }
        /// <summary>
        /// Describes the running process: pid and start time identify it, while the hash and
        /// version show which image it runs, the old one in the helper and the new one after an
        /// update.
        /// </summary>
        private UpdateReceipt OwnReceipt(UpdateTransaction plan) { using (Process current = Process.GetCurrentProcess()) return new UpdateReceipt { Id = plan.Id, Nonce = plan.Nonce, Pid = current.Id, Started = current.StartTime.ToFileTimeUtc(), Hash = UpdateFiles.Hash(Assembly.GetExecutingAssembly().Location), Version = Assembly.GetExecutingAssembly().GetName().Version.ToString() }; }
        /// <summary>
        /// Called by the launcher once it considers itself working. With a transaction from
        /// Startup, it reverifies the plan and release, confirms it runs from the target and that
        /// the target matches the release, and writes healthy.json for the helper's ReceiptHealthy.
        /// Maintenance is queued either way, preserving this transaction's files.
        /// </summary>
        public void Healthy(UpdateStartup startup)
        {
            if (startup.Transaction != null) { UpdateTransaction plan = Read(startup.Transaction, startup.Nonce); UpdateManifest manifest = Manifest(plan); if (!String.Equals(Assembly.GetExecutingAssembly().Location, plan.Target, StringComparison.OrdinalIgnoreCase)) throw new SelfUpdateError("MANIFEST_INVALID", "Health receipt from wrong path."); UpdateFiles.ValidateArtifact(plan.Target, manifest.Latest); UpdateFiles.AtomicJson(Record(plan.Id, "healthy.json"), OwnReceipt(plan)); }
            QueueMaintenance(startup.Transaction);
        }
        /// <summary>
        /// Runs cleanup once per instance on a thread pool thread, waiting up to five seconds for
        /// the mutex, where an abandoned mutex counts as acquired. Without the lock nothing is
        /// cleaned, and any exception is only logged.
        /// </summary>
        private void QueueMaintenance(string preserve)
        {
            if (Interlocked.Exchange(ref maintenanceQueued, 1) != 0) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    using (Mutex mutex = TransactionMutex())
                    {
                        bool locked = false; try { locked = mutex.WaitOne(5000); } catch (AbandonedMutexException) { locked = true; }
                        try { if (locked) CleanupTerminalTransactions(preserve); }
                        finally { if (locked) mutex.ReleaseMutex(); }
                    }
                }
                catch (Exception exception) { Log.Error("self_update", "cleanup_deferred", "Update maintenance will retry at the next startup.", exception); }
            });
        }
        /// <summary>
        /// Returns true when the file is absent or deleted and false when it is kept. The running
        /// image is never deleted, and a file whose hash differs from the expected one is kept and
        /// logged.
        /// </summary>
        private bool DeleteBoundFile(string path, string hash)
        {
            UpdateFiles.NoReparse(path);
            if (String.Equals(path, Assembly.GetExecutingAssembly().Location, StringComparison.OrdinalIgnoreCase)) return false;
            if (!File.Exists(path)) return true;
            if (UpdateFiles.Hash(path) != hash) { Log.Info("self_update", "cleanup_preserved", "Transaction file content changed; preserving " + Path.GetFileName(path)); return false; }
            File.Delete(path); return true;
        }
        /// <summary>
        /// Collects every plan that passes Read and Manifest, sits in its own id folder and targets
        /// this executable; bad records are logged and left alone. Files are deleted only if the
        /// running image matches the old or new hash of at least one collected plan.
        /// </summary>
        private void CleanupTerminalTransactions(string preserve)
        {
            string transactionsRoot = Path.Combine(deployment.DataDirectory, "transactions"); if (!Directory.Exists(transactionsRoot)) return;
            string executable = Assembly.GetExecutingAssembly().Location; UpdateFiles.NoReparse(transactionsRoot); UpdateFiles.NoReparse(executable);
            string activeHash = UpdateFiles.Hash(executable);
            List<UpdateTransaction> completed = new List<UpdateTransaction>(); Dictionary<string, UpdateManifest> manifests = new Dictionary<string, UpdateManifest>(); bool releaseComplete = false;
            foreach (string directory in Directory.GetDirectories(transactionsRoot)) try
                {
                    string planPath = Path.Combine(directory, "plan.json"); if (!File.Exists(planPath)) continue;
                    UpdateTransaction plan = UpdateFiles.ReadJson<UpdateTransaction>(planPath); UpdateTransaction verified = Read(plan.Id, plan.Nonce);
                    // A plan.json copied into a different folder, or one for a launcher at another
                    // path, is skipped.
                    if (!String.Equals(directory, DirectoryFor(verified.Id), StringComparison.OrdinalIgnoreCase) || !String.Equals(verified.Target, executable, StringComparison.OrdinalIgnoreCase)) continue;
                    UpdateManifest manifest = Manifest(verified); completed.Add(verified); manifests[verified.Id] = manifest; if (activeHash == verified.OldHash || activeHash == manifest.Latest.Hash) releaseComplete = true;
                }
                catch (Exception exception) { Log.Error("self_update", "cleanup_record_preserved", "Invalid transaction was left untouched.", exception); }
            if (!releaseComplete) return;
            foreach (UpdateTransaction plan in completed)
            {
                // Only terminal phases are cleaned; in-flight and RecoveryRequired records stay
                // for Startup.
                if (plan.Phase != "Completed" && plan.Phase != "Aborted" && plan.Phase != "RolledBack") continue;
                try
                {
                    // The transaction that just reported healthy keeps its files. A Completed
                    // flat-layout backup that still matches OldHash is only hidden, because it
                    // sits beside the launcher rather than in the hidden folder.
                    if (plan.Id == preserve)
                    {
                        if (plan.Phase == "Completed" && File.Exists(plan.Backup) && UpdateFiles.Hash(plan.Backup) == plan.OldHash && Path.GetDirectoryName(plan.Backup) == Path.GetDirectoryName(plan.Target)) File.SetAttributes(plan.Backup, File.GetAttributes(plan.Backup) | FileAttributes.Hidden);
                        continue;
                    }
                    // A helper that is still running may be using these files, so they wait for a
                    // later pass.
                    if (Live(plan.HelperPid, plan.HelperStarted, plan.Helper)) continue;
                    // Each file is removed only if its content is what the plan expects. The stage
                    // holds the new release, which after a rollback is the image File.Replace
                    // moved there, while the backup and helper hold the old image.
                    bool stageDone = DeleteBoundFile(plan.Stage, manifests[plan.Id].Latest.Hash);
                    bool backupDone = DeleteBoundFile(plan.Backup, plan.OldHash);
                    bool helperDone = DeleteBoundFile(plan.Helper, plan.OldHash);
                    string installDirectory = InstallDirectory(plan.Target, plan.Id);
                    // The .selrera folder exists only in the directory layout and is removed only
                    // once it is empty.
                    if (String.Equals(Path.GetDirectoryName(plan.Stage), installDirectory, StringComparison.OrdinalIgnoreCase) && Directory.Exists(installDirectory) && Directory.GetFileSystemEntries(installDirectory).Length == 0) Directory.Delete(installDirectory);
                    // RolledBack records are kept so Startup keeps setting SkipIdentity for that
                    // release; other records stay whenever any file remained.
                    if (!stageDone || !backupDone || !helperDone || plan.Phase == "RolledBack") continue;
                    // The record folder is removed only when it holds nothing but the three known
                    // JSON files, so any other entry keeps it.
                    string directory = DirectoryFor(plan.Id); string[] fragments = Directory.GetFileSystemEntries(directory); bool removable = true;
                    foreach (string fragment in fragments)
                    {
                        string name = Path.GetFileName(fragment);
                        if (Directory.Exists(fragment) || (name != "plan.json" && name != "ready.json" && name != "healthy.json")) removable = false;
                    }
                    if (!removable) continue;
                    foreach (string fragment in fragments) if (Path.GetFileName(fragment) != "plan.json") { UpdateFiles.NoReparse(fragment); File.Delete(fragment); }
                    // plan.json is deleted last, so an interrupted pass still leaves a readable
                    // record.
                    File.Delete(Record(plan.Id, "plan.json")); Directory.Delete(directory);
                    Log.Info("self_update", "transaction_cleaned", "id=" + plan.Id + "; phase=" + plan.Phase);
                }
                catch (Exception exception) { Log.Error("self_update", "cleanup_deferred", "A transaction remains available for a later maintenance pass.", exception); }
            }
        }

        /// <summary>
        /// Accepts a receipt only when it matches the plan's id and nonce, comes from the watched
        /// child pid, names the new version and hash, and that pid is live at the target path; the
        /// target file is then validated again. An IOException while reading counts as not yet
        /// healthy, so the next poll retries.
        /// </summary>
        private bool ReceiptHealthy(UpdateTransaction plan, Process child, UpdateManifest manifest)
        {
            string receipt = Record(plan.Id, "healthy.json"); if (!File.Exists(receipt)) return false;
            UpdateReceipt healthy; try { healthy = UpdateFiles.ReadJson<UpdateReceipt>(receipt); }
            catch (IOException) { return false; }
            if (healthy.Id != plan.Id || healthy.Nonce != plan.Nonce || healthy.Pid != child.Id || healthy.Version != manifest.Latest.Version.ToString() || healthy.Hash != manifest.Latest.Hash || !Live(healthy.Pid, healthy.Started, plan.Target)) return false;
            UpdateFiles.ValidateArtifact(plan.Target, manifest.Latest); return true;
        }
        /// <summary>
        /// Polls every 100 ms until HealthTimeoutMilliseconds and returns false as soon as the
        /// child has exited without a valid receipt.
        /// </summary>
        private bool AwaitHealth(UpdateTransaction plan, Process child, UpdateManifest manifest)
        {
            Stopwatch watch = Stopwatch.StartNew(); while (watch.ElapsedMilliseconds < HealthTimeoutMilliseconds)
            {
                if (ReceiptHealthy(plan, child, manifest)) return true;
                if (child.HasExited) return false; Thread.Sleep(100);
            }
            return false;
        }
        /// <summary>
        /// Asks a still-running new launcher to close, but only when it is verified as the target
        /// image.
        /// </summary>
        private void Rollback(UpdateTransaction plan, Process child)
        {
            if (child != null && !child.HasExited)
            {
                if (Live(child.Id, child.StartTime.ToFileTimeUtc(), plan.Target)) child.CloseMainWindow();
                if (!child.WaitForExit(CloseTimeoutMilliseconds)) { Change(plan, "RecoveryRequired"); plan.Error = "RECOVERY_REQUIRED"; Save(plan); return; }
            }
            UpdateFiles.NoReparse(plan.Target); UpdateFiles.NoReparse(plan.Backup);
            // Restoring needs an intact backup, and the target must be missing, old or new; any
            // other content throws RECOVERY_REQUIRED instead of being overwritten.
            if (!File.Exists(plan.Backup) || UpdateFiles.Hash(plan.Backup) != plan.OldHash) throw new SelfUpdateError("RECOVERY_REQUIRED", "Previous launcher backup is missing or changed.");
            UpdateManifest manifest = Manifest(plan); string current = File.Exists(plan.Target) ? UpdateFiles.Hash(plan.Target) : null;
            if (current != null && current != plan.OldHash && current != manifest.Latest.Hash) throw new SelfUpdateError("RECOVERY_REQUIRED", "Destination changed during recovery.");
            // Restoring is saved before files move, so Startup sees an interrupted restore as
            // unfinished.
            Change(plan, "Restoring"); Save(plan);
            // A missing target gets a copy of the backup. A new target is swapped with
            // File.Replace, which moves the backup into place and leaves the new image at the
            // stage path. An old target is left alone.
            if (current != plan.OldHash) { if (current == null) File.Copy(plan.Backup, plan.Target, false); else File.Replace(plan.Backup, plan.Target, plan.Stage); }
            // The restored file must hash to OldHash before the phase becomes RolledBack.
            if (UpdateFiles.Hash(plan.Target) != plan.OldHash) throw new SelfUpdateError("RECOVERY_REQUIRED", "Rollback hash mismatch."); Change(plan, "RolledBack"); plan.Error = "HEALTH_TIMEOUT"; Save(plan);
            // The restored launcher starts with the rolled-back switch, which Startup answers by
            // setting SkipIdentity to this release.
            using (Process restored = Start(plan.Target, "--rolled-back-launcher", plan)) if (restored == null) throw new SelfUpdateError("RESTART_FAILED", "Could not restart restored launcher.");
        }
        /// <summary>
        /// Runs in the helper copy. Returns 3 when another holder has the mutex or the plan was
        /// aborted, 0 when the new launcher reported healthy, and 1 otherwise. With recovery the
        /// target may already be the new release, and the parent is a relaunched launcher rather
        /// than the one that called Prepare.
        /// </summary>
        public int RunHelper(string id, string nonce, bool recovery)
        {
            UpdateTransaction plan = null; bool targetChecked = false;
            using (Mutex mutex = TransactionMutex())
            {
                bool locked = false; try
                {
                    try { locked = mutex.WaitOne(0); } catch (AbandonedMutexException) { locked = true; }
                    // WaitOne(0) does not wait, so a second helper exits at once. The release is
                    // checked as fresh only for a new update; recovery accepts the stored
                    // envelope.
                    if (!locked) return 3; plan = Read(id, nonce); UpdateManifest manifest = Manifest(plan, !recovery);
                    // The helper must be running from its recorded copy and carry the old image's
                    // hash.
                    if (!String.Equals(Assembly.GetExecutingAssembly().Location, plan.Helper, StringComparison.OrdinalIgnoreCase) || UpdateFiles.Hash(plan.Helper) != plan.OldHash) throw new SelfUpdateError("MANIFEST_INVALID", "Invalid helper image.");
                    using (VerifiedProcessHandle parent = VerifiedProcessHandle.Open(plan.ParentPid, false)) using (Process current = Process.GetCurrentProcess())
                    {
                        // The parent must be alive in this session, started at the recorded time
                        // and running the target image.
                        if (!parent.IsAlive || !parent.IsInSession(current.SessionId) || parent.CreationTime != plan.ParentStarted || !String.Equals(parent.ImagePath, plan.Target, StringComparison.OrdinalIgnoreCase)) throw new SelfUpdateError("MANIFEST_INVALID", "Invalid helper parent.");
                        string targetHash = UpdateFiles.Hash(plan.Target);
                        if (targetHash != plan.OldHash && (!recovery || targetHash != manifest.Latest.Hash)) throw new SelfUpdateError("HASH_MISMATCH", "Parent image changed.");
                        // targetChecked enables the recovery steps in the catch block once the
                        // target has been checked. The helper pid and start time are saved before
                        // ready.json is written, so Startup and cleanup can see this helper as
                        // live.
                        targetChecked = true; if (!recovery) UpdateFiles.ValidateArtifact(plan.Stage, manifest.Latest); if (plan.Phase == "Aborted") return 3; UpdateReceipt ready = OwnReceipt(plan); plan.HelperPid = ready.Pid; plan.HelperStarted = ready.Started; Change(plan, recovery ? "Recovering" : "AwaitingParent"); Save(plan); UpdateFiles.AtomicJson(Record(id, "ready.json"), ready);
                        // In recovery with the new release already in place, the parent is the
                        // relaunched launcher, which only has to report healthy or be rolled back.
                        if (recovery && targetHash == manifest.Latest.Hash)
                        {
                            using (Process restored = Process.GetProcessById(plan.ParentPid)) if (AwaitHealth(plan, restored, manifest)) { Change(plan, "Completed"); Save(plan); return 0; } else { Rollback(plan, restored); return 1; }
                        }
                        // Waits for the parent to exit, rereading the plan every 100 ms so that an
                        // abort recorded by Prepare ends the helper with 3.
                        Stopwatch parentWatch = Stopwatch.StartNew(); while (parent.IsAlive && parentWatch.ElapsedMilliseconds < ParentTimeoutMilliseconds) { UpdateTransaction latest = Read(id, nonce); if (latest.Phase == "Aborted") return 3; Thread.Sleep(100); }
                        if (parent.IsAlive) { Change(plan, "Aborted"); plan.Error = "RESTART_FAILED"; Save(plan); return 1; }
                    }
                    // After the parent exits, the target, the release and the stage are all
                    // checked again before the swap.
                    if (UpdateFiles.Hash(plan.Target) != plan.OldHash) throw new SelfUpdateError("TARGET_LOCKED", "Original destination changed before replacement.");
                    Manifest(plan, true);
                    UpdateFiles.ValidateArtifact(plan.Stage, manifest.Latest);
                    // File.Replace moves the staged file to the target path and the old target to
                    // the backup path in one call; the backup is then made private.
                    Change(plan, "Replacing"); Save(plan); File.Replace(plan.Stage, plan.Target, plan.Backup); UpdateFiles.PrivateFile(plan.Backup);
                    Change(plan, "Restarting"); Save(plan); UpdateFiles.ValidateArtifact(plan.Target, manifest.Latest);
                    // A null child, or one that never reports healthy, leads to Rollback.
                    using (Process child = Start(plan.Target, "--updated-launcher", plan)) if (child != null && AwaitHealth(plan, child, manifest)) { Change(plan, "Completed"); Save(plan); return 0; } else { Rollback(plan, child); return 1; }
                }
                catch (Exception exception) { Log.Write("Self-update helper: " + exception); if (plan != null)
                {
                        // Recovery runs only after the target was checked. If the target still
                        // holds the old image, the plan is Aborted and the old launcher relaunched
                        // unless its original process still runs. If the target holds something
                        // else, Rollback runs only when the backup is intact and the parent is
                        // gone; otherwise the plan becomes RecoveryRequired. Failures here are
                        // only logged.
                        if (targetChecked) { plan.Error = exception is SelfUpdateError ? ((SelfUpdateError)exception).Code : "TARGET_LOCKED"; try { if (File.Exists(plan.Target) && UpdateFiles.Hash(plan.Target) == plan.OldHash) { Change(plan, "Aborted"); Save(plan); if (!Live(plan.ParentPid, plan.ParentStarted, plan.Target)) using (Process oldClient = Start(plan.Target, "--rolled-back-launcher", plan)) { } } else if (File.Exists(plan.Backup) && UpdateFiles.Hash(plan.Backup) == plan.OldHash && !Live(plan.ParentPid, plan.ParentStarted, plan.Target)) Rollback(plan, null); else { Change(plan, "RecoveryRequired"); Save(plan); } } catch (Exception recoveryFailure) { Log.Write("Self-update recovery required: " + recoveryFailure); } }
                    }
                    return 1; }
                finally { if (locked) mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Decides how a launcher starts. A restart from a helper, given as switch, id and nonce,
        /// is checked without taking the mutex, which the helper still holds. Otherwise the mutex
        /// is tried without waiting and existing records are scanned, reporting Busy when another
        /// holder or a live helper exists.
        /// </summary>
        public UpdateStartup Startup(string[] args)
        {
            UpdateStartup startup = new UpdateStartup(); bool restart = args.Length == 3 && (args[0] == "--updated-launcher" || args[0] == "--rolled-back-launcher");
            // --updated-launcher must run the validated new release and carries the transaction on
            // to Healthy; --rolled-back-launcher must run the old image and sets SkipIdentity to
            // the release it rolled back from.
            if (restart) { UpdateTransaction restartPlan = Read(args[1], args[2]); UpdateManifest restartManifest = Manifest(restartPlan); if (!String.Equals(Assembly.GetExecutingAssembly().Location, restartPlan.Target, StringComparison.OrdinalIgnoreCase)) throw new SelfUpdateError("MANIFEST_INVALID", "Invalid restart destination."); if (args[0] == "--updated-launcher") { UpdateFiles.ValidateArtifact(restartPlan.Target, restartManifest.Latest); startup.Transaction = restartPlan.Id; startup.Nonce = restartPlan.Nonce; } else { if (UpdateFiles.Hash(restartPlan.Target) != restartPlan.OldHash) throw new SelfUpdateError("HASH_MISMATCH", "Invalid restored launcher."); startup.SkipIdentity = restartManifest.Latest.Identity; } return startup; }
            using (Mutex mutex = TransactionMutex())
            {
                bool locked; try { locked = mutex.WaitOne(0); } catch (AbandonedMutexException) { locked = true; }
                if (!locked) { startup.Busy = true; return startup; }
                try
                {
                    string root = Path.Combine(deployment.DataDirectory, "transactions"); if (!Directory.Exists(root)) return startup;
                    foreach (string directory in Directory.GetDirectories(root))
                    {
                        string planPath = Path.Combine(directory, "plan.json"); if (!File.Exists(planPath)) continue;
                        // A record that fails Read throws out of Startup, after the finally block
                        // releases the mutex.
                        UpdateTransaction old = UpdateFiles.ReadJson<UpdateTransaction>(planPath); UpdateTransaction plan = Read(old.Id, old.Nonce);
                        if (!String.Equals(plan.Target, Assembly.GetExecutingAssembly().Location, StringComparison.OrdinalIgnoreCase)) continue;
                        if (Live(plan.HelperPid, plan.HelperStarted, plan.Helper)) { startup.Busy = true; return startup; }
                        string currentHash = UpdateFiles.Hash(plan.Target);
                        // Terminal records are skipped, but a RolledBack one still sets
                        // SkipIdentity.
                        if (plan.Phase == "Completed" || plan.Phase == "Aborted" || plan.Phase == "RolledBack") { if (plan.Phase == "RolledBack") startup.SkipIdentity = Manifest(plan).Latest.Identity; continue; }
                        UpdateManifest manifest = Manifest(plan);
                        // An unfinished record whose target still holds the old image is closed as
                        // RolledBack.
                        if (currentHash == plan.OldHash) { Change(plan, "RolledBack"); Save(plan); startup.SkipIdentity = manifest.Latest.Identity; continue; }
                        // Otherwise the target must hold the new release and the backup the old
                        // one; any other state cannot be resolved automatically.
                        if (currentHash != manifest.Latest.Hash || !File.Exists(plan.Backup) || UpdateFiles.Hash(plan.Backup) != plan.OldHash) throw new SelfUpdateError("RECOVERY_REQUIRED", "Interrupted update requires manual recovery.");
                        UpdateFiles.ValidateArtifact(plan.Target, manifest.Latest);
                        // The parent pid and start time are rebound to this process, so the
                        // recovery helper can verify it as its parent and watch it for a healthy
                        // receipt.
                        using (Process current = Process.GetCurrentProcess()) { plan.ParentPid = current.Id; plan.ParentStarted = current.StartTime.ToFileTimeUtc(); } Save(plan);
                        // StartRecovery looks for the recover: prefix.
                        startup.Transaction = plan.Id; startup.Nonce = plan.Nonce; startup.SkipIdentity = "recover:" + plan.Id; return startup;
                    }
                }
                finally { mutex.ReleaseMutex(); }
            }
            return startup;
        }
        /// <summary>
        /// When Startup left a recover: marker, starts the helper copy with the recovery switch,
        /// waits for its ready receipt and then clears the marker; otherwise it returns at once.
        /// </summary>
        public void StartRecovery(UpdateStartup startup)
        {
            if (startup.SkipIdentity == null || !startup.SkipIdentity.StartsWith("recover:", StringComparison.Ordinal)) return;
            UpdateTransaction plan = Read(startup.Transaction, startup.Nonce);
            using (Process helper = Start(plan.Helper, "--recover-launcher-update", plan)) WaitReady(plan, helper);
            startup.SkipIdentity = null;
        }
    }
}

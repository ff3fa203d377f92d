using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelreRa.Stubs;
using Xunit;

namespace SelreRa.Tests
{
    public class SelfUpdateTests : IDisposable
    {
        /// <summary>
        /// The Guid gives each test instance a separate folder, so tests running side by side do
        /// not share files.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "selrera-update-" + Guid.NewGuid().ToString("N"));
        readonly string release;
        public SelfUpdateTests()
        {
            // The release is a copy of the stand-ins' own executable: a PE file carrying file version 1.0.0.0.
            Directory.CreateDirectory(folder); release = Path.Combine(folder, "SelreRa.exe");
            // UpdateServer hashes this file and reads its version when constructed. Editing the
            // file after that, as the hash test does, makes the served bytes differ from the
            // manifest.
            File.Copy(typeof(UpdateServer).Assembly.Location, release);
        }
        /// <summary>
        /// A failed delete leaves the folder behind instead of failing the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

        UpdateDeployment Deployment(UpdateServer server, string trustedKey = null)
        {
            return new UpdateDeployment(server.BaseAddress, Path.Combine(folder, "data"), "https://launcher-site.example/download", new Dictionary<string, string> { { "stand-in", trustedKey ?? server.PublicKey } });
        }
        SelfUpdateController Controller(UpdateServer server, string trustedKey = null)
        {
            return new SelfUpdateController(Deployment(server, trustedKey), new HttpUpdateTransport(), new Version(0, 9, 0, 0), new Version(10, 0), 528040, null);
        }
        /// <summary>Checks and downloads the release as the controller does, and puts a copy of the launcher at app/SelreRa.exe as the target.</summary>
        string Download(UpdateDeployment deployment, out UpdateManifest manifest, out string target)
        {
            // Checks with true as the controller's forced check does, then downloads the
            // manifest's release. The result is the path of the downloaded file.
            manifest = new UpdateChecker(deployment, new HttpUpdateTransport()).Check(true, default(CancellationToken)).Manifest;
            string downloaded = new UpdateDownloader(deployment, new HttpUpdateTransport()).Download(manifest, null, default(CancellationToken));
            // The target is a copy of the launcher assembly. File.Copy fails if it already exists,
            // so call this once per test.
            target = Path.Combine(folder, "app", "SelreRa.exe"); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(typeof(SelfUpdateInstaller).Assembly.Location, target);
            return downloaded;
        }
        static async Task<SelfUpdateSnapshot> Settled(SelfUpdateController controller)
        {
            // Waits while a check runs or the state is Available or Downloading, at most 200 polls
            // of 50 ms (10 seconds). On timeout it returns the current snapshot and lets the
            // assertions fail.
            for (int i = 0; i < 200 && (controller.Snapshot.Checking || controller.Snapshot.State == SelfUpdateState.Available || controller.Snapshot.State == SelfUpdateState.Downloading); i++) await Task.Delay(50);
            return controller.Snapshot;
        }

        [Fact]
        public async Task CheckFindsNewerReleaseAndDownloadsItVerifiedToReady()
        {
            using (var server = (UpdateServer)new UpdateServer(release).Start())
            using (SelfUpdateController controller = Controller(server))
            {
                await controller.CheckAsync(true);
                SelfUpdateSnapshot view = await Settled(controller);
                Assert.Equal(SelfUpdateState.Ready, view.State);
                Assert.Equal(new Version(1, 0, 0, 0), view.Release.Version);
                // Received counts the downloaded bytes, which must equal the whole release file.
                Assert.Equal(new FileInfo(release).Length, view.Received);
            }
        }

        [Fact]
        public void UpdateWindowChecksDownloadsToReadyThenDefersAndOpensTheDownloadPage()
        {
            using (var server = (UpdateServer)new UpdateServer(release).Start())
            using (SelfUpdateController controller = Controller(server))
            using (var panel = new SelfUpdatePanel(controller, null))
            {
                string opened = null; panel.BrowserRequested += uri => opened = uri;
                panel.Show();
                ArtButton[] buttons = panel.Controls.OfType<ArtButton>().ToArray();
                // Buttons are found by their label. The action button starts with the retry label
                // and is relabelled once the update is ready.
                ArtButton action = buttons.Single(b => b.Text == "重试更新");
                // Mono's WinForms context posts to the thread that made the first one (maybe another
                // test's); without it the controller continues on the pool and the panel marshals
                // its refresh to this thread, pumped below.
                SynchronizationContext.SetSynchronizationContext(null);
                action.InvokeAction();
                // The panel's refresh is marshalled to this thread, so events are pumped while
                // waiting up to about 10 seconds for Ready, then once more so the label can
                // update.
                for (int i = 0; i < 200 && controller.Snapshot.State != SelfUpdateState.Ready; i++) { Application.DoEvents(); Thread.Sleep(50); }
                Application.DoEvents();
                Assert.Equal("立即重启更新", action.Text);
                buttons.Single(b => b.Text.StartsWith("浏览器手动下载")).InvokeAction();
                // The manifest's only Url is the relative "files/SelreRa.exe", so the manual
                // download opens it under the server's base address.
                Assert.Equal(server.BaseAddress + "files/SelreRa.exe", opened);
                buttons.Single(b => b.Text == "稍后").InvokeAction();
                Assert.Equal(SelfUpdateState.Deferred, controller.Snapshot.State);
            }
        }

        [Fact]
        public void PrepareRefusesStaleConfirmationAndATargetOtherThanTheRunningLauncher()
        {
            using (var server = (UpdateServer)new UpdateServer(release).Start())
            {
                UpdateDeployment deployment = Deployment(server);
                string downloaded = Download(deployment, out UpdateManifest manifest, out string target);
                var installer = new SelfUpdateInstaller(deployment);
                // A confirmation twelve minutes old is refused as CHECK_NETWORK. A current one is
                // refused as MANIFEST_INVALID, because the target is a copy and not the running
                // launcher.
                Assert.Equal("CHECK_NETWORK", Assert.Throws<SelfUpdateError>(() => installer.Prepare(manifest, downloaded, target, DateTime.UtcNow.AddMinutes(-12))).Code);
                Assert.Equal("MANIFEST_INVALID", Assert.Throws<SelfUpdateError>(() => installer.Prepare(manifest, downloaded, target, DateTime.UtcNow)).Code);
                // Neither refusal leaves a transactions directory behind.
                Assert.False(Directory.Exists(Path.Combine(deployment.DataDirectory, "transactions")));
            }
        }

        // The helper copy swaps in a new launcher that exits without reporting healthy and puts the
        // old one back. The plan is laid out as Prepare writes it (Prepare runs only in the target
        // image itself; OldVersion below the release's 1.0.0.0, which the launcher image carries
        // too), and the helper runs in-process from its copy, since under Mono a helper process
        // reads its parent's start time differently. The launcher being replaced is a real process of the
        // target copy, held stopped until the helper is ready and then ended.
        [Fact]
        public async Task HelperRollsBackANewLauncherThatDoesNotReportHealthy()
        {
            // MinimumFramework is 0 because the server's own note says a Mono run needs it.
            using (var server = (UpdateServer)new UpdateServer(release) { MinimumFramework = 0 }.Start())
            {
                UpdateDeployment deployment = Deployment(server);
                string downloaded = Download(deployment, out UpdateManifest manifest, out string target);
                // Records go under data/transactions/<id>, and the staging folder sits beside the
                // target as app/.selrera-<id>.
                string id = Guid.NewGuid().ToString("N"), records = Path.Combine(deployment.DataDirectory, "transactions", id), install = Path.Combine(folder, "app", ".selrera-" + id);
                // The plan starts in phase Preparing. OldHash is taken from the target, so the
                // rollback check at the end can compare against it.
                var plan = new UpdateTransaction { Id = id, Nonce = id + id, User = Environment.UserName, Target = target, Stage = Path.Combine(install, "launcher.new"), Backup = Path.Combine(install, "launcher.backup"), Helper = Path.Combine(records, "helper.exe"), OldHash = UpdateFiles.Hash(target), OldVersion = "0.9.0.0", EnvelopeBase64 = Convert.ToBase64String(manifest.Envelope), Phase = "Preparing", OnlineUtc = DateTime.UtcNow };
                // The stage holds the downloaded release; the helper is a copy of the target
                // launcher.
                Directory.CreateDirectory(records); Directory.CreateDirectory(install); File.Copy(downloaded, plan.Stage); File.Copy(target, plan.Helper);
                using (Process parent = Process.Start(new ProcessStartInfo(target) { UseShellExecute = false }))
                {
                    while (!File.ReadAllText("/proc/" + parent.Id + "/cmdline").Contains(target)) Thread.Sleep(5);
                    // SIGSTOP keeps the parent alive but stopped, so its pid and start time stay
                    // valid for the plan.
                    Process.Start("kill", "-STOP " + parent.Id).WaitForExit();
                    // ParentPid and ParentStarted let the helper identify this exact process. The
                    // plan is written atomically as plan.json.
                    plan.ParentPid = parent.Id; plan.ParentStarted = parent.StartTime.ToFileTimeUtc(); UpdateFiles.AtomicJson(Path.Combine(records, "plan.json"), plan);
                    Assembly helper = Assembly.LoadFile(plan.Helper);
                    // The installer is built by reflection from the helper copy's own types, from
                    // the same deployment values.
                    object installer = Activator.CreateInstance(helper.GetType("SelreRa.SelfUpdateInstaller"), Activator.CreateInstance(helper.GetType("SelreRa.UpdateDeployment"), deployment.Origin, deployment.DataDirectory, deployment.ManualUrl, deployment.TrustedKeys));
                    // RunHelper(id, nonce, false) runs on the pool, while this thread waits for
                    // ready.json or for the helper to finish.
                    Task<object> run = Task.Run(() => installer.GetType().GetMethod("RunHelper").Invoke(installer, new object[] { id, plan.Nonce, false }));
                    while (!File.Exists(Path.Combine(records, "ready.json")) && !run.IsCompleted) Thread.Sleep(50);
                    // Ending the parent once the helper is ready lets the helper continue.
                    parent.Kill();
                    // The helper is expected to return 1 here.
                    Assert.Equal(1, await run);
                }
                // The target's hash is back to its original value, and the plan records phase
                // RolledBack.
                Assert.Equal(plan.OldHash, UpdateFiles.Hash(target));
                Assert.Equal("RolledBack", UpdateFiles.ReadJson<UpdateTransaction>(Path.Combine(records, "plan.json")).Phase);
            }
        }

        [Fact]
        public async Task ManifestSignedWithAnUntrustedKeyIsRefused()
        {
            using (var server = (UpdateServer)new UpdateServer(release).Start())
            using (var other = new RSACryptoServiceProvider(2048))
            using (SelfUpdateController controller = Controller(server, other.ToXmlString(false)))
            {
                // The manifest is signed with the server's key, but the deployment trusts another
                // key under the same id.
                await controller.CheckAsync(true);
                Assert.Equal(SelfUpdateState.CheckFailed, controller.Snapshot.State);
                Assert.Equal("SIGNATURE_INVALID", controller.Snapshot.Error);
            }
        }

        [Fact]
        public async Task ManifestWithAnOlderSequenceIsRefused()
        {
            // With no release file, Latest is null, so the first check at sequence 5 ends
            // UpToDate.
            using (var server = (UpdateServer)new UpdateServer(null) { Sequence = 5 }.Start())
            using (SelfUpdateController controller = Controller(server))
            {
                await controller.CheckAsync(false);
                Assert.Equal(SelfUpdateState.UpToDate, controller.Snapshot.State);
                // Lowering the sequence to 4 makes the next check report MANIFEST_ROLLBACK, and
                // the remembered sequence stays 5.
                server.Sequence = 4;
                await controller.CheckAsync(false);
                Assert.Equal("MANIFEST_ROLLBACK", controller.Snapshot.CheckError);
                Assert.Equal(5, controller.Snapshot.ManifestSequence);
            }
        }

        /// <summary>The stand-in's manifest, with every mirror answering 404 after a network's delay.</summary>
        sealed class MirrorsGone : IUpdateTransport
        {
            /// <summary>
            /// Counts manifest fetches. Interlocked is used because sends may run on other threads.
            /// </summary>
            public int Checks;
            public UpdateResponse Send(UpdateRequest request, CancellationToken token)
            {
                // Every path except /manifest answers 404 after 50 ms; the manifest itself is
                // fetched for real.
                if (request.Address.AbsolutePath != "/manifest") { Thread.Sleep(50); return new UpdateResponse { Status = 404, Body = new byte[0] }; }
                Interlocked.Increment(ref Checks);
                return new HttpUpdateTransport().Send(request, token);
            }
        }

        [Fact]
        public async Task MissingMirrorRechecksOnceAndDoesNotLoopCheckAndDownload()
        {
            var transport = new MirrorsGone();
            using (var server = (UpdateServer)new UpdateServer(release).Start())
            using (var controller = new SelfUpdateController(Deployment(server), transport, new Version(0, 9, 0, 0), new Version(10, 0), 528040, null))
            {
                // The scheduled check finds the release, and the download's missing mirror asks for one recheck.
                await controller.CheckAsync(false);
                await Settled(controller);
                // The extra second after settling gives any further check-and-download loop time
                // to show. Two checks are expected: the first and the single recheck.
                await Task.Delay(1000);
                Assert.Equal(SelfUpdateState.DownloadFailed, controller.Snapshot.State);
                Assert.Equal(2, transport.Checks);
            }
        }

        [Fact]
        public async Task ArtifactNotMatchingTheManifestHashFailsVerification()
        {
            using (var server = (UpdateServer)new UpdateServer(release).Start())
            using (SelfUpdateController controller = Controller(server))
            {
                // The file changes after it was published: same size, other content.
                byte[] bytes = File.ReadAllBytes(release); bytes[bytes.Length - 1] ^= 0xFF; File.WriteAllBytes(release, bytes);
                await controller.CheckAsync(true);
                SelfUpdateSnapshot view = await Settled(controller);
                Assert.Equal(SelfUpdateState.VerificationFailed, view.State);
                Assert.Equal("HASH_MISMATCH", view.Error);
            }
        }
    }
}

/*
 * Drives the diagnostics path from log to server. A log and a store share one temporary folder per
 * test, and bundles are built from that log, the store's machine id and a context. An HTTP
 * transport posts those bundles to a diagnostics server started with each test. Every test builds
 * its controller through one helper, so uploads, rate limiting, the panel's buttons, removal of
 * personal data and exports all go through the same setup. Dispose stops the server and removes
 * the folder, ignoring an IOException if files are still held.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelreRa.Stubs;
using Xunit;

namespace SelreRa.Tests
{
    public class DiagnosticsTests : IDisposable
    {
        /// <summary>
        /// A GUID-named folder keeps tests from reading each other's logs, store or exports.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "selrera-diag-" + Guid.NewGuid().ToString("N"));
        readonly DiagnosticsServer server = (DiagnosticsServer)new DiagnosticsServer().Start();
        readonly DiagnosticLog log;
        readonly DiagnosticStore store;
        /// <summary>
        /// Not readonly: the personal-data test replaces it with paths under a Users folder before
        /// building its bundle.
        /// </summary>
        DiagnosticContext context = new DiagnosticContext();

        public DiagnosticsTests()
        {
            log = new DiagnosticLog(folder);
            store = new DiagnosticStore(folder);
        }

        public void Dispose()
        {
            server.Dispose();
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        /// <summary>The controller as MainForm joins it, with the transport pointed at the stand-in.</summary>
        DiagnosticUploadController Controller()
        {
            // The factory lambda reads the store's machine id and the context field each time it
            // runs, so a context replaced after construction is still used.
            return new DiagnosticUploadController(store, new HttpDiagnosticTransport(new Uri(server.BaseAddress, "api/v1/diag/bundles"), 20000),
                (trigger, description, contact, includeLogs) => DiagnosticBundleBuilder.Build(log, store.Read().MachineId, context, trigger, description, contact, includeLogs));
        }

        static string[] Entries(byte[] zip)
        {
            // Entry names are sorted so the export test can compare them against a fixed ordered
            // list.
            using (var archive = new ZipArchive(new MemoryStream(zip))) return archive.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public async Task UploadReturnsTheServersCodeAndKeepsItInTheStore()
        {
            log.Write(LogLevel.Info, "launch", "started", "client found");
            var controller = Controller();
            // The second argument is expected to reach the server as the "description" metadata.
            await controller.UploadAsync("manual", "游戏打不开", "qq 12345");
            Assert.True(controller.Result.Success, controller.Result.Message);
            // The server's issued code must be the result's code, be persisted so a new store over
            // the same folder reads it back, and head the controller's report list.
            Assert.Equal(server.Accepted.Single().Code, controller.Result.Code);
            Assert.Equal("游戏打不开", server.Accepted[0].Meta["description"]);
            Assert.Equal(controller.Result.Code, new DiagnosticStore(folder).Read().Reports.Single().Code);
            Assert.Equal(controller.Result.Code, controller.Reports[0].Code);
        }

        [Fact]
        public async Task TooLargeBundleIsSentAgainWithoutLogs()
        {
            // Forty lines of 120 random 32-character GUIDs come to 153,600 characters, which even
            // compressed stays far above the 20000-byte limit set next.
            for (int i = 0; i < 40; i++) log.Write(LogLevel.Info, "probe", "line", string.Concat(Enumerable.Range(0, 120).Select(_ => Guid.NewGuid().ToString("N"))));
            server.MaxBundleBytes = 20000;
            var controller = Controller();
            await controller.UploadAsync("manual", "", "");
            Assert.True(controller.Result.Success, controller.Result.Message);
            // Two requests: the first is refused as too large, and the second is the same upload
            // rebuilt without the log file, which is the only one accepted.
            Assert.Equal(2, server.Requests);
            Assert.DoesNotContain("logs/launcher.log", server.Accepted.Single().Entries);
        }

        [Fact]
        public async Task LaunchFailureBundleAsUploadLaunchFailureBuildsItGoesWithoutLogs()
        {
            log.Write(LogLevel.Error, "launch", "failed", "game did not start");
            var controller = Controller();
            // This bundle is built with includeLogs false and handed over whole, so the controller
            // sends it instead of building its own.
            await controller.UploadAsync(DiagnosticBundleBuilder.Build(log, store.Read().MachineId, context, "launch_failure", "启动超时", "", false));
            Assert.True(controller.Result.Success, controller.Result.Message);
            Assert.Equal("launch_failure", server.Accepted.Single().Meta["trigger"]);
            Assert.DoesNotContain("logs/launcher.log", server.Accepted[0].Entries);
        }

        [Fact]
        public async Task RateLimitReplySetsTheWaitAndRefusesTheNextUploadUntilThen()
        {
            // With a quota of 0 the server refuses the first upload, naming a 120-second window.
            server.Quota = 0;
            server.WindowSeconds = 120;
            var controller = Controller();
            DateTime now = DateTime.UtcNow;
            // The injected clock lets the retry time be compared exactly and then stepped past
            // without waiting.
            controller.UtcNow = () => now;
            await controller.UploadAsync("manual", "", "");
            Assert.False(controller.Result.Success);
            Assert.Equal(now.AddSeconds(120), controller.RetryUtc);
            // The persisted retry time is checked with a one-second margin instead of for
            // equality.
            Assert.True(new DiagnosticStore(folder).Read().RetryUtc > now.AddSeconds(119));
            now = now.AddSeconds(119);
            // At 119 seconds the wait has not expired, so the controller refuses by itself: the
            // error is rate_limited and the server's request count stays at 1.
            await controller.UploadAsync("manual", "", "");
            Assert.Equal("rate_limited", controller.Result.Error);
            Assert.Equal(1, server.Requests);
            server.Quota = 1;
            // Now 121 seconds after the first attempt, past the retry time, and the quota of 1
            // lets this upload through.
            now = now.AddSeconds(2);
            await controller.UploadAsync("manual", "", "");
            Assert.True(controller.Result.Success, controller.Result.Message);
        }

        [Fact]
        public void PanelUploadsThroughTheControllerAndCopiesTheCode()
        {
            // Mono posts every WindowsFormsSynchronizationContext continuation to the first thread
            // that used Windows Forms, which an earlier test may have left; here they run on the pool.
            var previous = SynchronizationContext.Current;
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                var controller = Controller();
                using (var panel = new DiagnosticPanel(controller))
                {
                    string copied = null;
                    panel.CopyRequested += code => copied = code;
                    panel.Show();
                    var buttons = panel.Controls.OfType<ArtButton>().ToList();
                    ArtButton copy = buttons.Single(b => b.Text == "复制报告码");
                    // The upload finishes after InvokeAction returns, so the test pumps messages
                    // for at most 1000 passes of 10 ms, about ten seconds.
                    buttons.Single(b => b.Text == "上传诊断").InvokeAction();
                    // The panel enables Copy in its refresh, which the controller's last Changed posts here after Busy clears.
                    for (int i = 0; i < 1000 && (controller.Busy || controller.Result == null || !copy.Enabled); i++) { Application.DoEvents(); Thread.Sleep(10); }
                    Assert.True(controller.Result.Success, controller.Result.Message);
                    copy.InvokeAction();
                    // The Copy button passes the server's issued code to CopyRequested.
                    Assert.Equal(server.Accepted.Single().Code, copied);
                }
            }
            finally
            {
                // Restores automatic installation and the previous context so later Windows Forms
                // tests behave as usual.
                WindowsFormsSynchronizationContext.AutoInstall = true;
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        [Fact]
        public void BundleLeavesOutTheUsersPathsAndNames()
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The log line embeds the profile folder, the user name, the machine name and a
            // token=value pair, and each of these must be absent from the bundle.
            log.Write(LogLevel.Error, "launch", "failed", "missing " + Path.Combine(profile, "game.cfg") + " for " + Environment.UserName + " on " + Environment.MachineName + " token=abc123");
            // Both paths lie under a Users folder on different drives, and the folder name after
            // Users must also be removed.
            context = new DiagnosticContext { SteamPath = @"C:\Users\Zhang Wei\Steam\steam.exe", DotaPath = @"D:\Users\Zhang\dota 2 beta" };
            DiagnosticBundle bundle = DiagnosticBundleBuilder.Build(log, store.Read().MachineId, context, "manual", "我的电脑 " + Environment.MachineName, "", true);
            // The meta JSON and every zip entry are joined so one search covers all of the
            // bundle's text.
            string text = bundle.MetaJson;
            using (var archive = new ZipArchive(new MemoryStream(bundle.Zip)))
                foreach (var entry in archive.Entries)
                    using (var reader = new StreamReader(entry.Open(), Encoding.UTF8)) text += reader.ReadToEnd();
            foreach (string secret in new[] { profile, "Zhang", "abc123", Environment.UserName, Environment.MachineName })
                Assert.DoesNotContain(secret, text);
            // The profile path is replaced by %USERPROFILE% instead of being dropped.
            Assert.Contains("%USERPROFILE%", text);
            // The machine name inside the user's own description becomes <pc>, and the rest of the
            // description is kept.
            Assert.Equal("我的电脑 <pc>", new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(bundle.MetaJson)["description"]);
        }

        [Fact]
        public async Task ExportWritesTheBundleZipWithTheDocumentedEntries()
        {
            log.Write(LogLevel.Info, "launch", "started", "client found");
            var controller = Controller();
            // ExportAsync writes the bundle under the folder's exports directory and returns it
            // with FilePath set.
            DiagnosticBundle bundle = await controller.ExportAsync(DiagnosticBundleBuilder.Build(log, store.Read().MachineId, context, "export", "", "", true));
            Assert.StartsWith(Path.Combine(folder, "exports"), bundle.FilePath);
            // includeLogs was true, so logs/launcher.log is among the six entries.
            Assert.Equal(new[] { "diag.json", "logs/launcher.log", "settings.json", "steam.json", "system.json", "update.json" }, Entries(File.ReadAllBytes(bundle.FilePath)));
        }
    }
}

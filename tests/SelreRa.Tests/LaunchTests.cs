/*
 * Exercises the launch workflow, Steam client detection, workshop map import and recovery,
 * control-file preparation, map download progress, protocol registration and a worker mode run
 * through the launcher's Main. Tests build a client layout under a per-test temporary root: a
 * Steam folder whose libraryfolders.vdf names a second library holding the game, its app and
 * workshop manifests, and, when asked, a map package. Small classes defined here implement the
 * operation, account, game-control and progress interfaces and record what the workflow drives.
 * Each test can then assert the exact order of steps and the state the session ends in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SelreRa.Tests
{
    public class LaunchTests : IDisposable
    {
        /// <summary>
        /// The manifest carried by the import stage and by an up-to-date client; Client() given any
        /// other value writes that manifest and no package.
        /// </summary>
        const string Manifest = "4242424242424242";
        readonly string root = Path.Combine(Path.GetTempPath(), "selrera-launch-" + Guid.NewGuid().ToString("N"));
        public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

        /// <summary>
        /// Records each step as "name:state" at the moment it runs, and can throw IOException at a
        /// named step or cancel during update.
        /// </summary>
        sealed class Operations : ILauncherOperations, ILaunchPreparation
        {
            public readonly List<string> Seen = new List<string>();
            public LaunchSession Session;
            public string Fail;
            public CancellationTokenSource CancelAt;
            void Step(string name, IProgress<OperationProgress> progress)
            {
                Seen.Add(name + ":" + Session.State);
                // The expected sequence shows that a report made during update moves the session
                // from Checking to Updating before Report returns, and the next entry records
                // that.
                if (name == "update") progress.Report(new OperationProgress("download", 10, "map"));
                if (name == "update") Seen.Add("reported:" + Session.State);
                if (Fail == name) throw new IOException(name);
                // Cancels and immediately throws OperationCanceledException from inside update, so
                // launch never runs.
                if (CancelAt != null && name == "update") { CancelAt.Cancel(); CancelAt.Token.ThrowIfCancellationRequested(); }
            }
            public void Prepare(CancellationToken token, IProgress<OperationProgress> progress) { Step("prepare", progress); }
            public void Stop(CancellationToken token, IProgress<OperationProgress> progress) { Step("stop", progress); }
            public void Update(CancellationToken token, IProgress<OperationProgress> progress) { Step("update", progress); }
            public void Launch(CancellationToken token, IProgress<OperationProgress> progress) { Step("launch", progress); }
        }

        /// <summary>
        /// Starts a new session in Preparing and swallows what the workflow throws, so callers see
        /// only the state the session ends in.
        /// </summary>
        static LaunchState Run(Operations operations, CancellationToken token)
        {
            var session = operations.Session = new LaunchSession();
            session.Move(LaunchState.Preparing);
            try { LaunchWorkflow.Run(operations, session, token, new Progress<OperationProgress>()); } catch (Exception) { }
            return session.State;
        }

        [Fact]
        public void WorkflowPreparesUpdatesAndLaunchesThenEndsCancelledOrFailed()
        {
            var launch = new Operations();
            Assert.Equal(LaunchState.WaitingForGame, Run(launch, CancellationToken.None));
            // Prepare runs while the session is Stopping, update while Checking, and launch while
            // Launching, and the run ends in WaitingForGame.
            Assert.Equal(new[] { "prepare:Stopping", "update:Checking", "reported:Updating", "launch:Launching" }, launch.Seen);

            var cancelled = new Operations { CancelAt = new CancellationTokenSource() };
            Assert.Equal(LaunchState.Cancelled, Run(cancelled, cancelled.CancelAt.Token));
            var failed = new Operations { Fail = "launch" };
            Assert.Equal(LaunchState.Failed, Run(failed, CancellationToken.None));
            // Cancelling inside update ends the run as Cancelled, and no launch step is recorded.
            Assert.DoesNotContain(cancelled.Seen, step => step.StartsWith("launch"));
        }

        [Fact]
        public void LaunchArgumentsCarryEachMapWithAndWithoutTheControlConfiguration()
        {
            // The first call must equal Game.Arguments exactly.
            Assert.Equal(Game.Arguments, Steam.LaunchArguments(true, false));
            // With both flags true the arguments run the control file and write a console log
            // before launching the map.
            Assert.Equal("-applaunch 570 -con_logfile +exec selrera_control.cfg +dota_launch_custom_game 3013669896 wtf", Steam.LaunchArguments(true, true));
            // First flag false and second true ends by hiding the console and launching the same
            // map.
            Assert.EndsWith("+hideconsole +dota_launch_custom_game 3013669896 wtf", Steam.LaunchArguments(false, true));
            // With both flags false the control file is not mentioned at all.
            Assert.DoesNotContain("selrera_control", Steam.LaunchArguments(false, false));
            // The client scheme comes from the executable path: "steam" for steam.exe,
            // "steamchina" for SteamChina.exe.
            Assert.Equal(new[] { "steam", "steamchina" }, new[] { Steam.ClientScheme(Path.Combine("Steam", "steam.exe")), Steam.ClientScheme(Path.Combine("SteamChina", "SteamChina.exe")) });
        }

        /// <summary>
        /// Writes a minimal package: three 32-bit header values and 88 zero bytes, 100 bytes in
        /// all, which import accepts while plain text is refused.
        /// </summary>
        static void Vpk(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var writer = new BinaryWriter(File.Create(path))) { writer.Write(0x55AA1234u); writer.Write(2u); writer.Write(16u); writer.Write(new byte[88]); }
        }
        /// <summary>
        /// Writes appworkshop_570.acf with the map item listed under both WorkshopItemsInstalled
        /// and WorkshopItemDetails with the same manifest.
        /// </summary>
        static void WorkshopState(string steamapps, string manifest)
        {
            Directory.CreateDirectory(Path.Combine(steamapps, "workshop"));
            File.WriteAllText(Path.Combine(steamapps, "workshop", "appworkshop_570.acf"),
                "\"AppWorkshop\"\n{\n\t\"appid\"\t\t\"570\"\n\t\"WorkshopItemsInstalled\"\n\t{\n\t\t\"3013669896\"\n\t\t{\n\t\t\t\"manifest\"\t\t\"" + manifest + "\"\n\t\t}\n\t}\n" +
                "\t\"WorkshopItemDetails\"\n\t{\n\t\t\"3013669896\"\n\t\t{\n\t\t\t\"manifest\"\t\t\"" + manifest + "\"\n\t\t}\n\t}\n}\n");
        }
        /// <summary>A SteamCMD-style stage holding one map package for Manifest.</summary>
        string Stage(string tool)
        {
            WorkshopState(Path.Combine(tool, "steamapps"), Manifest);
            Vpk(Path.Combine(tool, "steamapps", "workshop", "content", "570", "3013669896", "pak01_dir.vpk"));
            return tool;
        }
        /// <summary>A client folder whose libraryfolders.vdf names a second library holding Dota 2.</summary>
        string Client(string installed = "1111")
        {
            string client = Path.Combine(root, "Steam"), library = Path.Combine(root, "Library"), steamapps = Path.Combine(library, "steamapps");
            Directory.CreateDirectory(Path.Combine(client, "steamapps"));
            File.WriteAllText(Path.Combine(client, "steam.exe"), "");
            // Each backslash in the paths is doubled inside the quoted vdf strings; entry "1" is
            // the library that actually holds the game.
            File.WriteAllText(Path.Combine(client, "steamapps", "libraryfolders.vdf"),
                "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + client.Replace("\\", "\\\\") + "\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library.Replace("\\", "\\\\") + "\"\n\t}\n}\n");
            // dota2.exe and steam_api64.dll are empty files; ValidateUpdate later returns the
            // dll's path.
            string bin = Path.Combine(steamapps, "common", "dota 2 beta", "game", "bin", "win64");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "dota2.exe"), "");
            File.WriteAllText(Path.Combine(bin, "steam_api64.dll"), "");
            // The test below expects this manifest to read as build "777" with no update pending.
            File.WriteAllText(Path.Combine(steamapps, "appmanifest_570.acf"), "\"AppState\"\n{\n\t\"appid\"\t\t\"570\"\n\t\"installdir\"\t\t\"dota 2 beta\"\n\t\"buildid\"\t\t\"777\"\n\t\"StateFlags\"\t\t\"4\"\n}\n");
            WorkshopState(steamapps, installed);
            Directory.CreateDirectory(Path.Combine(steamapps, "workshop", "content", "570", "3013669896"));
            // Only a client at Manifest gets a package; otherwise the item folder exists but is
            // empty.
            if (installed == Manifest) Vpk(Path.Combine(steamapps, "workshop", "content", "570", "3013669896", "pak01_dir.vpk"));
            return Path.Combine(client, "steam.exe");
        }

        [Fact]
        public void ClientDetectionAndInstallationReadTheLibrariesOfAClientFolder()
        {
            string steamExe = Client();
            // FindExe strips surrounding spaces and quotes; a path to dota2.exe yields an empty
            // string.
            Assert.Equal(steamExe, Steam.FindExe("  \"" + steamExe + "\" "));
            Assert.Equal("", Steam.FindExe(Path.Combine(root, "Steam", "dota2.exe")));
            // A path to steamchina.exe, which this layout does not contain, must produce a
            // non-empty error.
            Assert.NotEqual("", Steam.SelectedClientPathError(Path.Combine(root, "Steam", "steamchina.exe")));
            Installation installation = Steam.Inspect(steamExe);
            string library = Path.Combine(root, "Library", "steamapps");
            // The game is found in the second library, not under the client's own steamapps, and
            // the installed manifest is the "1111" written by Client().
            Assert.Equal(new object[] { Path.Combine(library, "common", "dota 2 beta"), true, "777", false, true, "1111" },
                new object[] { installation.DotaDirectory, installation.DotaPresent, installation.DotaBuildId, installation.DotaUpdatePending, installation.WorkshopPresent, StrictWorkshopVersion.InstalledManifest(installation) });
            Assert.Equal(Path.Combine(installation.DotaDirectory, "game", "bin", "win64", "steam_api64.dll"), LauncherOperations.ValidateUpdate(steamExe));
        }

        [Fact]
        public void ImportInstallsAStageWithAVerifiedReceiptAndRefusesABadOne()
        {
            Installation installation = Steam.Inspect(Client());
            string target = WorkshopImport.DirectoryFor(installation);
            // A leftover file in the target must not survive the install.
            File.WriteAllText(Path.Combine(target, "old.vpk"), "old");
            WorkshopImport.Install(Stage(Path.Combine(root, "tool")), installation, Manifest, CancellationToken.None, delegate { });
            // Ordinal sorting fixes the order of the receipt and package names whatever the
            // culture.
            Assert.Equal(new[] { WorkshopImport.ReceiptName, "pak01_dir.vpk" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.True(WorkshopImport.Matches(installation, Manifest));
            Assert.False(WorkshopImport.Matches(installation, "4242424242424243"));
            // Appending one byte to the package makes Matches false, so the check covers the
            // installed file and not only the receipt's manifest.
            File.AppendAllText(Path.Combine(target, "pak01_dir.vpk"), "x");
            Assert.False(WorkshopImport.Matches(installation, Manifest));

            string bad = Stage(Path.Combine(root, "bad"));
            File.WriteAllText(Path.Combine(bad, "steamapps", "workshop", "content", "570", "3013669896", "pak01_dir.vpk"), "not a package");
            // A stage whose package is plain text throws IOException, leaves no incoming folder
            // and keeps the previous install's receipt.
            Assert.Throws<IOException>(() => WorkshopImport.Install(bad, installation, Manifest, CancellationToken.None, delegate { }));
            Assert.False(Directory.Exists(target + ".selrera-incoming"));
            Assert.True(File.Exists(Path.Combine(target, WorkshopImport.ReceiptName)));
        }

        [Fact]
        public void RecoverPutsBackTheFolderOfAnInterruptedSwap()
        {
            // Sets up a swap cut short: a backup folder with the old package, an incoming folder,
            // and no target folder.
            string target = Path.Combine(root, "item");
            Directory.CreateDirectory(target + ".selrera-backup");
            File.WriteAllText(Path.Combine(target + ".selrera-backup", "pak01_dir.vpk"), "previous");
            Directory.CreateDirectory(target + ".selrera-incoming");
            WorkshopImport.Recover(target);
            Assert.Equal("previous", File.ReadAllText(Path.Combine(target, "pak01_dir.vpk")));
            // Recover must move the backup back into place and remove both side folders.
            Assert.False(Directory.Exists(target + ".selrera-backup") || Directory.Exists(target + ".selrera-incoming"));
        }

        [Fact]
        public void ColdPreparationWritesTheOwnedControlFileButKeepsAUsersFile()
        {
            Installation installation = Steam.Inspect(Client());
            string file = Path.Combine(installation.DotaDirectory, "game", "dota", "cfg", "selrera_control.cfg");
            var control = new RunningGameControl(installation);
            // The first cold preparation writes the file with the owned marker.
            control.PrepareCold(CancellationToken.None);
            Assert.False(control.ColdWithoutConfiguration);
            Assert.True(OwnedControlConfiguration.HasMarker(File.ReadAllText(file)));
            File.WriteAllText(file, "bind F1 say_team mine");
            // Once the user has replaced the contents, another preparation leaves the file alone
            // and reports ColdWithoutConfiguration.
            control.PrepareCold(CancellationToken.None);
            Assert.True(control.ColdWithoutConfiguration);
            Assert.Equal("bind F1 say_team mine", File.ReadAllText(file));
        }

        sealed class Accounts : ILauncherSteamAccounts
        {
            public LauncherSteamAccount Account;
            public LauncherSteamAccount Read(string selectedClient, bool includePersona) { return LaunchAccountGuard.Copy(Account); }
        }
        /// <summary>
        /// Never reuses a running game, counts cold preparations, and throws if asked to launch
        /// into a running game, so only the cold path can pass.
        /// </summary>
        sealed class ColdGame : IGameLaunchControl
        {
            public int Cold;
            public bool TryReuse(CancellationToken token) { return false; }
            public void PrepareCold(CancellationToken token) { Cold++; }
            public void LaunchRunning(CancellationToken token) { throw new InvalidOperationException(); }
        }
        sealed class Phases : IProgress<OperationProgress>
        {
            public readonly List<string> Seen = new List<string>();
            public void Report(OperationProgress value) { Seen.Add(value.Phase); }
        }

        [Fact]
        public void MapDownloadCountsTheBytesOfALaterSegmentFromZero()
        {
            // A first segment of 100 bytes, then ten seconds a pass a second one of 200 that takes
            // 200 seconds to pass 100 bytes; the callback ends the download on the thirtieth pass.
            int pass = 0;
            // At pass 1 the bytes drop from 100 to 5 while the total rises to 200; only the last
            // callback advances pass, and the third returns a value only at pass 30, so reaching
            // 30 shows nothing ended the download earlier.
            WorkshopDownload.Run(() => { }, () => true, () => pass == 30 ? 1 : (int?)null,
                () => new WorkshopDownloadSnapshot { State = 16, Available = true, Bytes = pass == 0 ? 100UL : 5UL * (ulong)pass, Total = pass == 0 ? 100UL : 200UL },
                progress => { }, () => 10.0 * pass, () => pass++);
            Assert.Equal(30, pass);
        }

        [Fact]
        public void OperationsProveACurrentMapThenStartTheClientAndNeedAFreshProofForTheNextLaunch()
        {
            string steamExe = Client(Manifest);
            var account = new LauncherSteamAccount { State = "ready", AccountId = 5, SteamId = LauncherSteamAccount.SteamIdFromAccount(5), ClientPath = steamExe, SessionKey = "k" };
            var game = new ColdGame();
            // The version check reports Manifest as current, and the game factory returns this one
            // ColdGame so its count can be read afterwards.
            var operations = new LauncherOperations(steamExe, "launcher", i => game, (i, t) => new WorkshopVersionCheck(Manifest, true, null), new Accounts { Account = account });
            var session = new LaunchSession();
            session.Move(LaunchState.Preparing);
            var phases = new Phases();
            // The stand-in steam.exe is an empty file, so starting the client is the step that fails.
            Assert.Throws<InvalidOperationException>(() => LaunchWorkflow.Run(operations, session, CancellationToken.None, phases));
            // The session fails after one cold preparation, with "complete" as the third-last
            // phase reported and "launch" as the last.
            Assert.Equal(new object[] { LaunchState.Failed, 1, "complete", "launch" }, new object[] { session.State, game.Cold, phases.Seen[phases.Seen.Count - 3], phases.Seen.Last() });
            // A second Launch without a new version check is refused with the map-version message,
            // so each launch needs its own check.
            Assert.Contains("地图版本未确认", Assert.Throws<InvalidOperationException>(() => operations.Launch(CancellationToken.None, phases)).Message);
        }

        [Fact]
        public void ProtocolRepairBacksUpTheOldLinkBeforePointingItAtTheSelectedClient()
        {
            // Each run writes under a unique test subkey of the current user, passed in as the
            // root in place of the real user hive.
            string steamExe = Client(), keyPath = @"SelreRaTests\" + Guid.NewGuid().ToString("N");
            try
            {
                using (Microsoft.Win32.RegistryKey user = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    using (var old = user.CreateSubKey(@"Software\Classes\steam\shell\open\command")) old.SetValue("", "old -- \"%1\"");
                    int notified = 0;
                    // Registering "steam" for this client succeeds and calls the notifier once;
                    // "steamchina" for a steam.exe client throws ArgumentException.
                    SteamProtocolRegistration.RegisterApproved("steam", steamExe, user, () => notified++);
                    Assert.Throws<ArgumentException>(() => SteamProtocolRegistration.RegisterApproved("steamchina", steamExe, user, () => notified++));
                    using (var command = user.OpenSubKey(@"Software\Classes\steam\shell\open\command"))
                        Assert.Equal("\"" + steamExe + "\" -- \"%1\"", command.GetValue(""));
                    using (var backups = user.OpenSubKey(@"Software\CYMETIX\ProtocolBackups"))
                    using (var backup = backups.OpenSubKey(backups.GetSubKeyNames().Single() + @"\Registration\shell\open\command"))
                        Assert.Equal(new object[] { "old -- \"%1\"", 1 }, new object[] { backup.GetValue(""), notified });
                }
            }
            finally { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(keyPath, false); }
        }

        static string RunLauncher(string arguments, out int code)
        {
            // Runs the launcher assembly under mono with its output redirected; only standard
            // output is read back.
            var start = new ProcessStartInfo("mono", "\"" + typeof(Steam).Assembly.Location + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process launcher = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so the child cannot stall
                // on a full output pipe.
                string output = launcher.StandardOutput.ReadToEnd();
                launcher.WaitForExit();
                code = launcher.ExitCode;
                return output;
            }
        }

        /// <summary>
        /// The worker loads Steamworks from the game through kernel32, which Mono on this machine
        /// lacks: the mode run through Main must fail closed, reporting an error line and code 1
        /// with the item folder untouched; malformed arguments end with 3.
        /// </summary>
        [Fact]
        public void ImportWorkerModeRunsThroughMainAndFailsClosedWithoutSteamworks()
        {
            string steamExe = Client();
            string target = WorkshopImport.DirectoryFor(Steam.Inspect(steamExe));
            string stage = Stage(Path.Combine(root, "tool"));
            int code;
            // Worker arguments in order: the dll path from ValidateUpdate, this process's id, the
            // client path, the manifest and the stage folder, with paths quoted.
            string output = RunLauncher("--import-workshop-worker " + LauncherOperations.QuoteArgument(LauncherOperations.ValidateUpdate(steamExe)) + " " + Process.GetCurrentProcess().Id + " " + LauncherOperations.QuoteArgument(steamExe) + " " + Manifest + " " + LauncherOperations.QuoteArgument(stage), out code);
            // Lines that do not decode as progress give null, and only the first decoded one is
            // checked.
            OperationProgress reported = output.Split('\n').Select(OperationProgress.Decode).FirstOrDefault(p => p != null);
            Assert.Equal(new object[] { 1, "error", 0 }, new object[] { code, reported.Phase, Directory.GetFileSystemEntries(target).Length });
            RunLauncher("--update-worker only-one-argument", out code);
            Assert.Equal(3, code);
        }
    }
}

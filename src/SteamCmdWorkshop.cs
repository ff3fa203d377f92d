/*
 * The independent map download: Valve's SteamCMD, fetched once into the launcher's data folder,
 * downloads the workshop item anonymously into its own library there. Progress comes from its
 * workshop log, and the finished folder must pass WorkshopImport.ValidateStage for the wanted
 * manifest before the import worker may install it into the game.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;

namespace SelreRa {
    sealed class SteamCmdWorkshop {
        const string ToolArchive = "https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip";
        /// <summary>
        /// The SteamCMD folder, which is also the stage handed to the import worker.
        /// </summary>
        public string DirectoryPath { get { return Path.Combine(Preferences.DataDirectory, "steamcmd"); } }
        /// <summary>
        /// Returns the stage once it holds the manifest, or "" when the download ended without
        /// passing validation. check runs every second while SteamCMD works.
        /// </summary>
        public string Download(string manifest, CancellationToken token, IProgress<OperationProgress> progress, Action check) {
            string tool = Path.Combine(DirectoryPath, "steamcmd.exe");
            WorkshopImport.NoLinks(DirectoryPath);
            Directory.CreateDirectory(DirectoryPath);
            if (!File.Exists(tool)) {
                progress.Report(new OperationProgress("download", -1, "正在准备独立下载工具…"));
                string archive = Path.Combine(DirectoryPath, "steamcmd.zip");
                using (var client = new WebClient())
                using (token.Register(client.CancelAsync)) {
                    try { client.DownloadFileTaskAsync(ToolArchive, archive).Wait(); }
                    catch (AggregateException error) { token.ThrowIfCancellationRequested(); throw error.InnerException; }
                }
                ZipFile.ExtractToDirectory(archive, DirectoryPath);
                File.Delete(archive);
            }
            check();
            string log = Path.Combine(DirectoryPath, "logs", "workshop_log.txt");
            var reader = new SteamCmdDownloadProgress(File.Exists(log) ? new FileInfo(log).Length : 0);
            var start = new ProcessStartInfo(tool, "+login anonymous +workshop_download_item 570 " + Game.WorkshopId + " validate +quit") {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = DirectoryPath };
            Stopwatch clock = Stopwatch.StartNew();
            using (Process steamcmd = ProcessLaunchPolicy.Start(start, false, Process.Start)) {
                try {
                    while (!steamcmd.WaitForExit(1000)) {
                        token.ThrowIfCancellationRequested();
                        check();
                        progress.Report(reader.Read(log, clock.Elapsed.TotalSeconds));
                    }
                } finally {
                    try { if (!steamcmd.HasExited) { steamcmd.Kill(); steamcmd.WaitForExit(3000); } } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
                }
                Log.Info("workshop", "steamcmd_exited", "code=" + steamcmd.ExitCode + "; seconds=" + (int)clock.Elapsed.TotalSeconds);
            }
            token.ThrowIfCancellationRequested();
            check();
            try { WorkshopImport.ValidateStage(DirectoryPath, manifest, token); }
            catch (IOException error) { Log.Info("workshop", "steamcmd_stage_rejected", error.Message); return ""; }
            return DirectoryPath;
        }
    }
}

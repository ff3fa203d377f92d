/*
 * Tests the notes pipeline against a local SteamWebServer that each test instance starts and
 * points both static SteamNotesSource base addresses at. A test publishes an item and its change
 * log on that server, refreshes through NotesService, and then reads the cache file back, renders
 * it in NotesReader, or compares the published manifest with one written into a temporary Steam
 * folder layout. Dispose stops the server, restores the public hosts and deletes the temporary
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SelreRa.Stubs;
using Xunit;

namespace SelreRa.Tests
{
    public class NotesTests : IDisposable
    {
        const string Id = "3013669896";
        /// <summary>
        /// Unique temporary root for each test instance; it holds both the notes cache file and the
        /// Steam layout built by Layout, and Dispose deletes it recursively.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly SteamWebServer steam = (SteamWebServer)new SteamWebServer().Start();

        public NotesTests()
        {
            // Both bases are static, so every SteamNotesSource created during this test talks to
            // the local server until Dispose resets them.
            SteamNotesSource.ApiBase = SteamNotesSource.CommunityBase = steam.BaseAddress.AbsoluteUri;
        }

        public void Dispose()
        {
            steam.Dispose();
            // Restores the public hosts so the static bases don't keep pointing at a server that
            // is already disposed.
            SteamNotesSource.ApiBase = "https://api.steampowered.com"; SteamNotesSource.CommunityBase = "https://steamcommunity.com";
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        /// <summary>
        /// Each call builds a fresh service over the same cache file, so a second Refresh sees what
        /// the first one stored; the clock is fixed at 1700000500, later than any time published to
        /// it here.
        /// </summary>
        NotesService Service() { return new NotesService(new SteamNotesSource(Id), new NotesCache(Path.Combine(folder, "notes.json"), Id), () => 1700000500); }

        [Fact]
        public void SourceReadsDetailsAndLatestChangeAndCacheKeepsThemForReader()
        {
            // Manifest 4411 updated at 1700000100; the newest change below carries the same time,
            // and ChangesCurrent is expected to be true.
            steam.Publish(Id, "4411", 1700000100, "[b]Rules[/b]");
            steam.AddChange(Id, 1700000000, "Old balance");
            // Newest of the two changes; its angle bracket, ampersand and newline must come
            // through unchanged in ChangeText and in the reader.
            steam.AddChange(Id, 1700000100, "New heroes <3 & items\nline two");

            NotesResult fresh = Service().Refresh(false, CancellationToken.None);
            Assert.Equal(new object[] { "4411", 1700000100L, "New heroes <3 & items\nline two", true, false },
                new object[] { fresh.Notes.ContentManifest, fresh.Notes.UpdatedUnix, fresh.Notes.ChangeText, fresh.Notes.ChangesCurrent, fresh.Offline });

            // Loads the file that Refresh wrote and marks the result offline, so the summary and
            // reader run on cached data alone.
            var cached = new NotesResult { Notes = new NotesCache(Path.Combine(folder, "notes.json"), Id).Load(), Offline = true };
            // The card summary starts with its Chinese latest-change prefix followed by the change
            // text.
            Assert.StartsWith("最新改动：New heroes", NotesText.CardSummary(cached.Notes, cached.Notes.ChangesCurrent));
            using (var reader = new NotesReader(cached))
            {
                reader.Show();
                // Single requires exactly one NotesDocument and exactly one RichTextBox inside it.
                string text = reader.Controls.OfType<NotesDocument>().Single().Controls.OfType<RichTextBox>().Single().Text;
                Assert.Contains("New heroes <3 & items\nline two", text);
                Assert.Contains("Rules", text);
            }
        }

        [Fact]
        public void UnreachableSourceGivesCachedNotesOffline()
        {
            steam.Publish(Id, "4411", 1700000100, "Rules");
            Service().Refresh(false, CancellationToken.None);
            // The first refresh has filled the cache; after the server is gone the second refresh
            // must answer from that cache and report Offline.
            steam.Dispose();
            NotesResult offline = Service().Refresh(false, CancellationToken.None);
            Assert.True(offline.Offline);
            Assert.Equal("4411", offline.Notes.ContentManifest);
        }

        Installation Layout(string manifest)
        {
            // Builds a minimal Steam library under folder: steam.exe, the app manifest, the item
            // folder with one vpk file, and the workshop manifest recording the given manifest as
            // installed for Id; Steam.Inspect then reads it from the steam.exe path.
            string steamapps = Path.Combine(folder, "steamapps"), item = Path.Combine(steamapps, "workshop", "content", "570", Id);
            Directory.CreateDirectory(item);
            File.WriteAllText(Path.Combine(folder, "steam.exe"), "");
            File.WriteAllText(Path.Combine(steamapps, "appmanifest_570.acf"), "\"AppState\"\n{\n\t\"appid\"\t\t\"570\"\n\t\"installdir\"\t\t\"dota 2 beta\"\n}\n");
            File.WriteAllText(Path.Combine(item, "pak01_dir.vpk"), "vpk!");
            File.WriteAllText(Path.Combine(steamapps, "workshop", "appworkshop_570.acf"),
                "\"AppWorkshop\"\n{\n\t\"appid\"\t\t\"570\"\n\t\"WorkshopItemsInstalled\"\n\t{\n\t\t\"" + Id + "\"\n\t\t{\n\t\t\t\"size\"\t\t\"4\"\n\t\t\t\"manifest\"\t\t\"" + manifest + "\"\n\t\t}\n\t}\n}\n");
            return Steam.Inspect(Path.Combine(folder, "steam.exe"));
        }

        [Fact]
        public void CheckOnlineSaysCurrentForMatchingManifestAndOutdatedAfterAnUpdate()
        {
            Installation installed = Layout("4411");
            steam.Publish(Id, "4411", 1700000100, "Rules");
            // Installed and published manifests are both 4411, so the check is current;
            // republishing as 5522 makes the same installation outdated and reports 5522.
            Assert.True(StrictWorkshopVersion.CheckOnline(installed, CancellationToken.None).IsCurrent);
            steam.Publish(Id, "5522", 1700000900, "Rules");
            WorkshopVersionCheck check = StrictWorkshopVersion.CheckOnline(installed, CancellationToken.None);
            Assert.False(check.IsCurrent);
            Assert.Equal("5522", check.Manifest);
        }

        [Fact]
        public void CheckOnlineReportsFailureWhenServiceAnswersWithError()
        {
            Installation installed = Layout("4411");
            // Nothing is published for Id in this test, so the server answers with an error; the
            // IOException is wrapped in an InvalidOperationException carrying the Chinese user
            // message.
            var failure = Assert.Throws<InvalidOperationException>(() => StrictWorkshopVersion.CheckOnline(installed, CancellationToken.None));
            Assert.Contains("暂时无法获取地图最新版本", failure.Message);
            Assert.IsType<IOException>(failure.InnerException);
        }
    }
}

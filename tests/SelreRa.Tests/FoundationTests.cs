/*
 * Covers translation, the preferences file and the binding QR encoder. Test parallelisation is
 * switched off for the whole assembly because L.Configure changes the language for later L.T
 * calls, and the language test puts Chinese back in a finally block. One test scans the source
 * tree for literal texts passed to the translation calls and requires each Chinese text to have a
 * catalog entry.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelreRa.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void LanguageSwitchTranslatesLabelsAndFallsBackToSource()
        {
            try
            {
                L.Configure("en");
                Assert.Equal("Game home", L.T("游戏主页"));
                Assert.Equal("Client path", L.T("客户端路径"));
                // The button label is translated when the form is built, so each language is
                // checked through a new form.
                Assert.Equal("Copy all", CopyButtonOfErrorDetails());
                // A text with no catalog entry comes back unchanged, so an untranslated label
                // shows its Chinese source.
                Assert.Equal("没有这个词条", L.T("没有这个词条"));
                L.Configure("ru");
                Assert.Equal("Главная игры", L.T("游戏主页"));
                Assert.Equal("Путь к клиенту", L.T("客户端路径"));
                Assert.Equal("Копировать всё", CopyButtonOfErrorDetails());
                L.Configure("zh");
                Assert.Equal("游戏主页", L.T("游戏主页"));
            }
            finally { L.Configure("zh"); }
        }

        static string CopyButtonOfErrorDetails()
        {
            using (var form = new ErrorDetailsForm("错误码 STEAM_MISSING"))
                return form.Controls.OfType<ArtButton>().Single(b => b.Primary).Text;
        }

        [Fact]
        public void EveryLiteralTextTheCodeTranslatesHasEnglishAndRussian()
        {
            // Walks up from the test binary's folder until one contains src/SelreRa.csproj.
            string src = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(src, "src", "SelreRa.csproj"))) src = Path.GetDirectoryName(src.TrimEnd(Path.DirectorySeparatorChar));
            // Mono's JavaScriptSerializer trims the catalog's keys (.NET Framework keeps them as written).
            bool mono = Type.GetType("Mono.Runtime") != null;
            Dictionary<string, string[]> catalog;
            // The catalog is the embedded Translations.json resource, mapping each source text to
            // an array of translations.
            using (var reader = new StreamReader(typeof(L).Assembly.GetManifestResourceStream("SelreRa.Translations.json")))
                catalog = new JavaScriptSerializer().Deserialize<Dictionary<string, string[]>>(reader.ReadToEnd());
            // Captures the first string literal passed to L.T, L.F or L.TF, or the second argument
            // of Theme.TextAt, allowing escaped characters inside the quotes.
            var literal = new Regex(@"(?:\bL\.(?:T|F|TF)\(|\bTheme\.TextAt\([^,()]+,)\s*""((?:[^""\\]|\\.)*)""");
            // Escapes are undone before lookup, only texts containing CJK ideographs are checked,
            // and under Mono the key is trimmed to match the trimmed catalog.
            string[] missing = Directory.GetFiles(Path.Combine(src, "src"), "*.cs", SearchOption.AllDirectories)
                .SelectMany(file => literal.Matches(File.ReadAllText(file)).Cast<Match>().Select(m => Regex.Unescape(m.Groups[1].Value)))
                .Where(text => Regex.IsMatch(text, @"\p{IsCJKUnifiedIdeographs}") && !catalog.ContainsKey(mono ? text.Trim() : text)).Distinct().ToArray();
            Assert.Empty(missing);
        }

        [Fact]
        public void PreferencesRoundTripEverySettingAndDefaultWhenMissing()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.xml");
            try
            {
                // Every field is set away from its default, so a setting that is not saved or
                // loaded shows up as its default value.
                var saved = new Preferences { SteamExe = @"C:\Steam\steam.exe", Language = "ru", UpdateBeforeLaunch = false, AutoDiagnostics = false, MinimizeAfterLaunch = true, ReduceMotion = true, AutoReconnect = true };
                saved.Save(path);
                // The second save checks that writing over an existing file works.
                saved.Save(path);
                var loaded = Preferences.Load(path);
                Assert.Equal(new object[] { saved.SteamExe, "ru", false, false, true, true, true },
                    new object[] { loaded.SteamExe, loaded.Language, loaded.UpdateBeforeLaunch, loaded.AutoDiagnostics, loaded.MinimizeAfterLaunch, loaded.ReduceMotion, loaded.AutoReconnect });
                // A path that does not exist yields defaults instead of an error.
                var defaults = Preferences.Load(path + ".missing");
                Assert.Equal(new object[] { "", "auto", true, true, false, false, false },
                    new object[] { defaults.SteamExe, defaults.Language, defaults.UpdateBeforeLaunch, defaults.AutoDiagnostics, defaults.MinimizeAfterLaunch, defaults.ReduceMotion, defaults.AutoReconnect });
            }
            finally { Directory.Delete(Path.GetDirectoryName(path), true); }
        }

        [Fact]
        public void BindingQrEncoderMakesPngAndRefusesMalformedPayload()
        {
            string segment = new string('A', 43);
            // Two 43-character segments joined by a dot make a payload the encoder accepts.
            byte[] png = BindingQrEncoder.Png("dota66:bind:v1:" + segment + "." + segment);
            // The first four bytes must be the start of the PNG file signature.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png.Take(4).ToArray());
            // Without the dot and second segment the payload is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => BindingQrEncoder.Png("dota66:bind:v1:" + segment));
        }
    }
}

using System;
using System.IO;
using System.Linq;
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
                Assert.Equal("没有这个词条", L.T("没有这个词条"));
                L.Configure("ru");
                Assert.Equal("Главная игры", L.T("游戏主页"));
                L.Configure("zh");
                Assert.Equal("游戏主页", L.T("游戏主页"));
            }
            finally { L.Configure("zh"); }
        }

        [Fact]
        public void PreferencesRoundTripEverySettingAndDefaultWhenMissing()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.xml");
            try
            {
                var saved = new Preferences { SteamExe = @"C:\Steam\steam.exe", Language = "ru", UpdateBeforeLaunch = false, AutoDiagnostics = false, MinimizeAfterLaunch = true, ReduceMotion = true, AutoReconnect = true };
                saved.Save(path);
                saved.Save(path);
                var loaded = Preferences.Load(path);
                Assert.Equal(new object[] { saved.SteamExe, "ru", false, false, true, true, true },
                    new object[] { loaded.SteamExe, loaded.Language, loaded.UpdateBeforeLaunch, loaded.AutoDiagnostics, loaded.MinimizeAfterLaunch, loaded.ReduceMotion, loaded.AutoReconnect });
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
            byte[] png = BindingQrEncoder.Png("dota66:bind:v1:" + segment + "." + segment);
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png.Take(4).ToArray());
            Assert.Throws<ArgumentException>(() => BindingQrEncoder.Png("dota66:bind:v1:" + segment));
        }
    }
}

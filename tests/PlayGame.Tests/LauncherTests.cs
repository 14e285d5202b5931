using System.IO;
using MuLauncher;
using Xunit;

namespace PlayGame.Tests
{
    public class LauncherTests
    {
        private readonly string _client = StandIn.Temp("cliente");

        [Fact]
        public void ConfigComesFromTheEmbeddedIniNotFromTheClientFolder()
        {
            File.WriteAllText(Path.Combine(_client, "Launcher.ini"), "[Launcher]\nUpdateUrl=http://otro/\n");
            LauncherConfig c = LauncherConfig.Load(_client);
            Assert.Equal("http://127.0.0.1:8080/", c.UpdateUrl);
            Assert.Equal("http://127.0.0.1:8080/antihack.json", c.GuardRulesUrl);
            Assert.Equal("127.0.0.1", c.ServerHost);
            Assert.False(string.IsNullOrEmpty(c.CheckWindowTitle));
            Assert.Equal("Main.exe", c.GameExe);
            Assert.Single(c.Links);
            Assert.Single(c.DefaultNews);
        }

        [Fact]
        public void SettingsAreSavedAndReadBackKeepingTheGameLines()
        {
            LauncherConfig cfg = Launcher.Setup(_client);
            string ini = Path.Combine(_client, "Config.ini");
            File.WriteAllText(ini, "[Config]\nResolution=3\nLang=Eng\n[Sound]\nMusic=1\n");
            GameSettings s = GameSettings.Load(cfg);
            Assert.Equal("Eng", s.Lang);
            Assert.Equal(cfg.CloseOnPlay, s.CloseOnPlay);

            GameSettings changed = GameSettings.FromDict(new System.Collections.Generic.Dictionary<string, object> { { "lang", "Por" }, { "closeOnPlay", false } });
            Assert.False(changed.SameAs(s));
            changed.Save(cfg);
            GameSettings back = GameSettings.Load(cfg);
            Assert.True(back.SameAs(changed));
            Assert.Equal(new[] { "[Config]", "Resolution=3", "Lang=Por", "CloseOnPlay=0", "[Sound]", "Music=1" }, File.ReadAllLines(ini));
        }

        [Fact]
        public void TextsFollowTheLanguageAndFallBackToSpanish()
        {
            try
            {
                L.Lang = "Eng";
                Assert.Equal("PLAY", L.T("JUGAR"));
                Assert.Equal("Texto sin traducir", L.T("Texto sin traducir"));
                L.Lang = "Por";
                Assert.Equal("JOGAR", L.T("JUGAR"));
                L.Lang = "Spn";
                Assert.Equal("JUGAR", L.T("JUGAR"));
                Assert.Equal("Por", L.Normalize("pt-BR"));
            }
            finally { L.Lang = "Spn"; }
        }

        [Fact]
        public void MissingAntiHackStopsTheGameOnlyWhenRequired()
        {
            LauncherConfig cfg = Launcher.Setup(_client);
            Assert.Null(GameLauncher.StartAntiHack(cfg, _client));
            cfg.AntiHackEnabled = true;
            cfg.AntiHackExe = "GameGuard.exe";
            Assert.Equal("No se encuentra el antihack (GameGuard.exe). Usa REPARAR CLIENTE.", GameLauncher.StartAntiHack(cfg, _client));
            cfg.AntiHackRequired = false;
            Assert.Null(GameLauncher.StartAntiHack(cfg, _client));
        }
    }
}
